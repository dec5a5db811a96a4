/*
 * Builds and keeps an OME-XML companion document for TIFF image files keyed by tile, plane, view
 * and channel, and makes the small per-file OME-XML that points back to it. PrepareNewImage must
 * run first for each file. On its first call it loads the companion from disk or creates it, then
 * records a path and a fresh UUID for the key. FinalizeNewImage then adds or updates the Image and
 * Pixels entries for one time point, links the recorded files through TiffData elements and
 * rewrites the whole companion file. GetFilePath, GetEmptyImagePath and GetTiffMetadataString read
 * the same path and UUID maps, so each image file and the companion name the same UUIDs.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ImageIO.Models;
using ImageIO.Services.ImageWriters.Services;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageWriters.OMETiffStackWriter.Utilities;

/// <summary>
/// One instance holds one companion document. The path and UUID fields are set by the first
/// successful PrepareNewImage and used by every later call.
/// </summary>
internal class OMEXmlWriter
{
    private const string OmeCompanionFileName = "ome-tiff.companion.ome";
    private const string XmlXsiSchemaLocation = "http://www.openmicroscopy.org/Schemas/OME/2016-06 http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd";
    /// <summary>
    /// File name of the filler image that FinalizeNewImage references for a missing first time
    /// point, and that GetEmptyImagePath places beside the companion file.
    /// </summary>
    public const string EmptyImageName = "empty.tif";

    /// <summary>
    /// Prepended by hand before writing, because XDocument.ToString leaves out the XML declaration.
    /// </summary>
    private static readonly string XmlHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";
    private static readonly XNamespace XmlNamespace = "http://www.openmicroscopy.org/Schemas/OME/2016-06";
    private static readonly XNamespace XmlXsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly Version ImageFormatVersion = new(1, 6, 0);

    /// <summary>
    /// Full path of each prepared image file. Entries are only added, and the same keys are added
    /// to _fileGuids in the same step, so both maps always hold the same keys.
    /// </summary>
    private readonly Dictionary<ImageFileKey, string> _filePaths = new();
    /// <summary>
    /// Per-file UUIDs in "urn:uuid:" form. The same string goes into the companion's TiffData UUID
    /// element and becomes the root UUID of that file's own metadata.
    /// </summary>
    private readonly Dictionary<ImageFileKey, string> _fileGuids = new();

    /// <summary>
    /// Stays null until PrepareNewImage loads or creates the companion. FinalizeNewImage and
    /// GetTiffMetadataString depend on it being set.
    /// </summary>
    private XDocument? _xDoc;
    private string? _omeXmlFilePath;
    private string? _omeXmlFileName;
    /// <summary>
    /// Root UUID of the companion. It is read back from an existing file or newly generated, and
    /// per-file metadata refers to it through BinaryOnly.
    /// </summary>
    private string? _omeXmlGuid;

    /// <summary>
    /// Returns null on success, and also when the key was already prepared. It returns an error
    /// message only when the companion cannot be loaded or created. No image file is created on
    /// disk.
    /// </summary>
    public string? PrepareNewImage(string experimentDirectory, string? optionalModifier, ImageMetadata metadata, int planeIndex, int viewIndex, int channelIndex)
    {
        ImageFileKey imageFileKey = new(metadata.TileId, planeIndex, viewIndex, channelIndex);

        // A repeated call for the same tile, plane, view and channel keeps the first path and
        // UUID. This also stops the later Add calls from throwing on a duplicate key.
        if (_filePaths.ContainsKey(imageFileKey))
        {
            return null; // Image file already exists
        }

        // Construct the output file path
        string imageDirectory = ImageWriterUtils.GetImageDirectory(metadata, experimentDirectory, optionalModifier);

        // Only the first call fixes the companion location. Later calls that resolve to another
        // image directory still write their entries into this same companion.
        if (_xDoc == null)
        {
            _omeXmlFilePath = Path.Combine(imageDirectory, OmeCompanionFileName);
            _omeXmlFileName = Path.GetFileName(_omeXmlFilePath);

            try
            {
                // An existing companion is reused as it stands, so the Creator, annotations and
                // instrument below are added only when the file is new. If XDocument.Load itself
                // throws, _xDoc stays null and the next call tries again.
                if (File.Exists(_omeXmlFilePath))
                {
                    _xDoc = XDocument.Load(_omeXmlFilePath);
                    XElement xOme = _xDoc.Element(XmlNamespace + "OME")!;
                    _omeXmlGuid = xOme.Attribute("UUID")!.Value;
                }
                else
                {
                    _omeXmlGuid = $"urn:uuid:{Guid.NewGuid()}";
                    _xDoc = GenerateBaseOmeDoc(_omeXmlGuid);

                    XElement xOme = _xDoc.Element(XmlNamespace + "OME")!;
                    xOme.Add(new XAttribute("Creator", $"{metadata.CompanyName}, {metadata.SoftwareName}, V{metadata.SoftwareVersion}, V{ImageFormatVersion}"));

                    // StructuredAnnotations is added only when at least one of the five annotation
                    // sources is present, so the element is never empty.
                    if (metadata.HasContiguousTiles || metadata.ShadingCorrectionFactors != null || metadata.DarkOffset.HasValue || metadata.ObjectiveSettings != null || metadata.JetrawIdentifier != null)
                    {
                        XElement xStructuredAnnotations = new(XmlNamespace + "StructuredAnnotations");

                        if (metadata.HasContiguousTiles)
                        {
                            XElement xTileSize = new(XmlNamespace + "LongAnnotation");
                            xTileSize.Add(new XAttribute("ID", "Annotation:TileSize"));
                            xTileSize.Add(new XAttribute("Namespace", "tile:metadata"));
                            xTileSize.Add(new XElement(XmlNamespace + "Value", metadata.ImageSize.StandardTileSize));
                            xStructuredAnnotations.Add(xTileSize);
                        }

                        if (metadata.ShadingCorrectionFactors != null)
                        {
                            XElement xShadingCorFactors = new(XmlNamespace + "XMLAnnotation");
                            xShadingCorFactors.Add(new XAttribute("ID", "Annotation:ShadingCorrectionFactors"));
                            xShadingCorFactors.Add(new XAttribute("Namespace", "shadingCorrection:metadata"));
                            XElement xValue = new(XmlNamespace + "Value");
                            // The factors are stored as JSON inside a CDATA section, so any
                            // characters in the JSON cannot break the XML.
                            string factorsJson = JsonSerializer.Serialize(metadata.ShadingCorrectionFactors);
                            xValue.Add(new XCData(factorsJson));
                            xShadingCorFactors.Add(xValue);
                            xStructuredAnnotations.Add(xShadingCorFactors);
                        }

                        if (metadata.DarkOffset != null)
                        {
                            XElement xDarkOffset = new(XmlNamespace + "LongAnnotation");
                            xDarkOffset.Add(new XAttribute("ID", "Annotation:DarkOffset"));
                            xDarkOffset.Add(new XAttribute("Namespace", "darkOffset:metadata"));
                            xDarkOffset.Add(new XElement(XmlNamespace + "Value", metadata.DarkOffset));
                            xStructuredAnnotations.Add(xDarkOffset);
                        }

                        if (metadata.ObjectiveSettings != null)
                        {
                            XElement xImmersionMedium = new(XmlNamespace + "XMLAnnotation");
                            xImmersionMedium.Add(new XAttribute("ID", "Annotation:ImmersionMedium"));
                            xImmersionMedium.Add(new XAttribute("Namespace", "objective:metadata"));
                            XElement xValue = new(XmlNamespace + "Value", metadata.ObjectiveSettings.ImmersionMedium);
                            xImmersionMedium.Add(xValue);
                            xStructuredAnnotations.Add(xImmersionMedium);
                        }

                        if (metadata.JetrawIdentifier != null)
                        {
                            XElement xJetrawIdentifier = new(XmlNamespace + "XMLAnnotation");
                            xJetrawIdentifier.Add(new XAttribute("ID", "Annotation:JetrawIdentifier"));
                            xJetrawIdentifier.Add(new XAttribute("Namespace", "jetraw:metadata"));
                            XElement xValue = new(XmlNamespace + "Value", metadata.JetrawIdentifier);
                            xJetrawIdentifier.Add(xValue);
                            xStructuredAnnotations.Add(xJetrawIdentifier);
                        }

                        xOme.Add(xStructuredAnnotations);
                    }

                    // The Objective ID "Objective:0" here is what each Image's ObjectiveSettings
                    // element refers to in FinalizeNewImage.
                    if (metadata.ObjectiveSettings != null)
                    {
                        XElement xInstrument = new(XmlNamespace + "Instrument");
                        xInstrument.Add(new XAttribute("ID", "Instrument:0"));

                        XElement xObjective = new(XmlNamespace + "Objective");
                        xObjective.Add(new XAttribute("ID", "Objective:0"));
                        xObjective.Add(new XAttribute("Model", metadata.ObjectiveSettings.Objective));
                        // Immersion is written as "Multi" when IsMultiImmersion is set, otherwise
                        // as "Water".
                        xObjective.Add(new XAttribute("Immersion", metadata.ObjectiveSettings.IsMultiImmersion ? "Multi" : "Water"));
                        xObjective.Add(new XAttribute("NominalMagnification", metadata.ObjectiveSettings.Magnification));
                        xObjective.Add(new XAttribute("LensNA", metadata.ObjectiveSettings.NumericalAperture));
                        xInstrument.Add(xObjective);

                        xOme.Add(xInstrument);
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Could not load ome-tiff companion file. {ex.Message}";
            }
        }

        // Generate the file name without creating the file, image files must be exclusively locked for writing
        string fileName = TiffStackWriter.GetPreferredFileName(metadata.TimePoint, metadata.TileId, metadata.ImageSize.Tiles, viewIndex,
            metadata.ImageSize.Views,
            metadata.ChannelNames[channelIndex], planeIndex, metadata.HasContiguousTiles, "");
        // Only the name is built. Images must be exclusively locked for writing, so the caller
        // creates the file later at this path.
        string imagePath = Path.Combine(imageDirectory, fileName);

        // Store the file path and guid for later use in the OME XML
        _filePaths.Add(imageFileKey, imagePath);
        _fileGuids.Add(imageFileKey, $"urn:uuid:{Guid.NewGuid()}");

        return null;
    }

    /// <summary>
    /// Call this after the files for a time point have been prepared. If PrepareNewImage never set
    /// the document, the null-forgiving dereference throws, and the catch turns that into the
    /// returned error message. needEmptyImage tells the caller to write the filler image at
    /// GetEmptyImagePath.
    /// </summary>
    public string? FinalizeNewImage(ImageMetadata metadata, out bool needEmptyImage)
    {
        needEmptyImage = false;

        // Extend the existing XML document with additional metadata and image data
        try
        {
            XElement xOme = _xDoc!.Element(XmlNamespace + "OME")!;

            // Row-major index built from the tile coordinates. For example, with Tiles 3x2 and
            // TileId (2,2), the index is (2-1)*3+2 = 5, giving "Image:5". Contiguous tiles all
            // share "Image:0".
            int tileIndex = (metadata.TileId.Y - 1) * metadata.ImageSize.Tiles.X + metadata.TileId.X;
            string imageId = metadata.HasContiguousTiles ? "Image:0" : $"Image:{tileIndex}";
            XElement? xImage = xOme.Elements(XmlNamespace + "Image").FirstOrDefault(xI => xI.Attribute("ID")?.Value == imageId);
            XElement xPixels;

            // The first time point seen for an image builds its full entry. Later time points only
            // extend it in the else branch.
            if (xImage == null)
            {
                // A new image that does not start at the first time point needs an empty image to fill the gap
                needEmptyImage = metadata.TimePoint != 1;

                // We must start the image entry
                string imageName = ImageWriterUtils.GetImageName(metadata);
                // A tile suffix is added only for separate tiles in a grid larger than 1x1. For
                // example, tile index 5 gives "_tile005".
                if (metadata.HasContiguousTiles == false && metadata.ImageSize.Tiles != new Vector2I(1, 1))
                {
                    imageName += $"_tile{tileIndex:000}";
                }

                xImage = new XElement(XmlNamespace + "Image",
                    new XAttribute("ID", imageId),
                    new XAttribute("Name", imageName));

                if (metadata.AcquisitionDateTime != null)
                {
                    xImage.Add(new XElement(XmlNamespace + "AcquisitionDate", metadata.AcquisitionDateTime.Value.ToString("O")));
                }

                if (metadata.HasContiguousTiles == false && metadata.ImageSize.Tiles != new Vector2I(1, 1))
                {
                    XElement xStageLabel = new(XmlNamespace + "StageLabel",
                        new XAttribute("Name", $"({metadata.TileId.X},{metadata.TileId.Y}) of {metadata.ImageSize.Tiles.X}x{metadata.ImageSize.Tiles.Y}"),
                        new XAttribute("X", (double)metadata.TileId.X),
                        new XAttribute("Y", (double)metadata.TileId.Y));

                    xImage.Add(xStageLabel);
                }

                xOme.Add(xImage);

                if (metadata.ObjectiveSettings != null)
                {
                    XElement xObjSettings = new(XmlNamespace + "ObjectiveSettings");
                    xObjSettings.Add(new XAttribute("ID", "Objective:0"));
                    xObjSettings.Add(new XAttribute("RefractiveIndex", metadata.ObjectiveSettings.RefractiveIndex));
                    xImage.Add(xObjSettings);
                }

                // Add a channel entry for each channel and each view
                List<string> channels = [];
                List<ImageColor> colors = [];

                // Channel names and colors are built in the same order, each channel followed by
                // its views. For example, with channels A and B and 2 views, the order is A_View1,
                // A_View2, B_View1, B_View2. This matches the FirstC index that GenerateTiffData
                // computes.
                for (int channelI = 0; channelI < metadata.ImageSize.Channels; channelI++)
                {
                    if (metadata.ImageSize.Views == 1)
                    {
                        channels.Add(metadata.ChannelNames[channelI]);
                    }
                    else
                    {
                        for (int viewI = 1; viewI <= metadata.ImageSize.Views; viewI++)
                        {
                            channels.Add($"{metadata.ChannelNames[channelI]}{'_'}View{viewI}");
                        }
                    }

                    // One color is added per view even when Views is 1, so colors always has the
                    // same count as channels.
                    for (int viewI = 1; viewI <= metadata.ImageSize.Views; viewI++)
                    {
                        colors.Add(metadata.ChannelColors[channelI]);
                    }
                }

                // Add the pixels element
                xPixels = new XElement(XmlNamespace + "Pixels");
                xImage.Add(xPixels);
                // Pixels and Channel IDs reuse the image number. For example, "Image:0" gives
                // "Pixels:0" and channels "Channel:0:1", "Channel:0:2" and so on.
                xPixels.Add(new XAttribute("ID", imageId.Replace("Image", "Pixels")));
                xPixels.Add(new XAttribute("SizeT", metadata.ImageSize.TimePoints));

                xPixels.Add(new XAttribute("SizeX", metadata.ImageSize.TotalWidth));
                xPixels.Add(new XAttribute("SizeY", metadata.ImageSize.TotalHeight));
                xPixels.Add(new XAttribute("SizeZ", metadata.ImageSize.Planes));
                xPixels.Add(new XAttribute("SizeC", channels.Count));

                xPixels.Add(new XAttribute("PhysicalSizeX", metadata.VoxelXSize));
                xPixels.Add(new XAttribute("PhysicalSizeXUnit", "µm"));
                xPixels.Add(new XAttribute("PhysicalSizeY", metadata.VoxelYSize));
                xPixels.Add(new XAttribute("PhysicalSizeYUnit", "µm"));

                if (metadata.VoxelZSize != null)
                {
                    xPixels.Add(new XAttribute("PhysicalSizeZ", metadata.VoxelZSize));
                    xPixels.Add(new XAttribute("PhysicalSizeZUnit", "µm"));
                }

                if (metadata.TimeInterval != null)
                {
                    xPixels.Add(new XAttribute("TimeIncrement", metadata.TimeInterval));
                    xPixels.Add(new XAttribute("TimeIncrementUnit", "s"));
                }

                xPixels.Add(new XAttribute("DimensionOrder", "XYZCT"));
                xPixels.Add(new XAttribute("Type", "uint16"));

                // Add the channel entries
                for (int i = 0; i < channels.Count; i++)
                {
                    int color = colors[i].ColorToValue();
                    XElement xChannel = new(XmlNamespace + "Channel",
                        new XAttribute("ID", imageId.Replace("Image", "Channel") + $":{i + 1}"),
                        new XAttribute("Name", channels[i]),
                        new XAttribute("Color", color),
                        new XAttribute("SamplesPerPixel", 1));
                    xPixels.Add(xChannel);
                }
            }
            else
            {
                // We only need to update the number of time points
                xPixels = xImage.Element(XmlNamespace + "Pixels")!;
                // SizeT follows the time point count in the current metadata, so each call
                // overwrites the previous value.
                xPixels.Attribute("SizeT")!.SetValue(metadata.ImageSize.TimePoints);
            }

            // Add empty image data if we are missing time points
            if (needEmptyImage)
            {
                // The filler entry gets its own fresh UUID and covers only T=0, C=0, Z=0.
                string fileGuid = $"urn:uuid:{Guid.NewGuid()}";
                xPixels.Add(GenerateTiffData(timePoint: 1, channelIndex: 0, planeIndex: 1, viewIndex: 1, planeCount: 1, viewCount: 1, EmptyImageName, fileGuid));
            }

            // Add the new image data
            for (int c = 0; c < metadata.ImageSize.Channels; c++)
            {
                for (int v = 1; v <= metadata.ImageSize.Views; v++)
                {
                    // Separate tiles store all planes of a channel and view in one file. It is
                    // keyed with plane 1, and its TiffData spans Planes IFDs. Keys that were never
                    // prepared are skipped.
                    if (!metadata.HasContiguousTiles)
                    {
                        // For tiles add a TiffData entry with the file name
                        ImageFileKey imageKey = new(metadata.TileId, 1, v, c);

                        if (_fileGuids.TryGetValue(imageKey, out string? fileGuid))
                        {
                            string fileName = Path.GetFileName(_filePaths[imageKey]);
                            xPixels.Add(GenerateTiffData(metadata.TimePoint, c, 1, v, metadata.ImageSize.Planes, metadata.ImageSize.Views, fileName, fileGuid));                            
                        }
                    }
                    else
                    {
                        // For non-tiled images we need to add a TiffData entry for each plane/view/channel
                        for (int p = 1; p <= metadata.ImageSize.Planes; p++)
                        {
                            ImageFileKey imageKey = new(metadata.TileId, p, v, c);

                            if (_fileGuids.TryGetValue(imageKey, out string? fileGuid))
                            {
                                string fileName = Path.GetFileName(_filePaths[imageKey]);
                                xPixels.Add(GenerateTiffData(metadata.TimePoint, c, p, v, 1, metadata.ImageSize.Views, fileName, fileGuid));                                
                            }
                        }
                    }
                }
            }

            // Add the "Plane" metadata - reflects the stage coordinates at the time of acquisition
            double positionX;
            double positionY;

            if (!metadata.HasContiguousTiles)
            {
                positionX = metadata.Coordinates.X;
                positionY = metadata.Coordinates.Y;
            }
            else
            {
                /* Calculate the stage coordinates of the whole image from the tile coordinates */
                if (metadata.ImageSize.StandardTileSize == null)
                {
                    // Thrown inside the try, so the caller receives it as the returned error
                    // message, not as an exception.
                    throw new InvalidOperationException("Standard tile size must be defined for contiguous tiles.");
                }

                // For example, with StandardTileSize 2048 and VoxelXSize 0.5, tileSize is 1024 µm.
                // For TileId.X=2, Width 2048 and TotalWidth 4096, positionX = Coordinates.X + 512
                // + 1024 - 1024 = Coordinates.X + 512. Y uses the opposite sign, so later tile
                // rows move to smaller Y, stepping by StandardTileSize * VoxelYSize.
                double tileSize = metadata.ImageSize.StandardTileSize.Value * metadata.VoxelXSize;
                double tileOffsetX = (metadata.Coordinates.X + (metadata.ImageSize.Width * metadata.VoxelXSize / 2)) + ((metadata.TileId.X - 1) * tileSize);
                double tileOffsetY = (metadata.Coordinates.Y - (metadata.ImageSize.Height * metadata.VoxelYSize / 2)) - ((metadata.TileId.Y - 1) * metadata.ImageSize.StandardTileSize.Value * metadata.VoxelYSize);
                // For Y the same example works: with TileId.Y 1, Height 2048, TotalHeight 4096 and
                // VoxelYSize 0.5, tileOffsetY is Coordinates.Y - 512 and positionY is
                // Coordinates.Y - 512 + 1024 = Coordinates.Y + 512.
                positionX = tileOffsetX - (metadata.ImageSize.TotalWidth * metadata.VoxelXSize / 2);
                positionY = tileOffsetY + (metadata.ImageSize.TotalHeight * metadata.VoxelYSize / 2);
            }

            // Plane entries are appended for every call, so each time point adds its own Plane (or
            // pair of Planes) beside the earlier ones.
            XElement xPlane = new(XmlNamespace + "Plane",
                new XAttribute("TheT", metadata.TimePoint - 1),
                new XAttribute("TheC", 0),
                new XAttribute("TheZ", 0),
                new XAttribute("DeltaT", metadata.TimeDelta),
                new XAttribute("DeltaTUnit", "s"),
                new XAttribute("PositionX", positionX),
                new XAttribute("PositionXUnit", "µm"),
                new XAttribute("PositionY", positionY),
                new XAttribute("PositionYUnit", "µm"),
                new XAttribute("PositionZ", GetCoordinateZForPlane(metadata, 1)),
                new XAttribute("PositionZUnit", "µm"));

            xPixels.Add(xPlane);

            // The second Plane has no DeltaT. It gives the Z position of the last plane, so the
            // two entries together record both ends of the stack.
            if (metadata.ImageSize.Planes > 1)
            {
                // For z-stacks we must add a second entry with a different TheZ which is where the imaging was centered upon
                XElement xPlaneEnd = new(XmlNamespace + "Plane",
                    new XAttribute("TheT", metadata.TimePoint - 1),
                    new XAttribute("TheC", 0),
                    new XAttribute("TheZ", metadata.ImageSize.Planes - 1),
                    new XAttribute("PositionX", positionX),
                    new XAttribute("PositionXUnit", "µm"),
                    new XAttribute("PositionY", positionY),
                    new XAttribute("PositionYUnit", "µm"),
                    new XAttribute("PositionZ", GetCoordinateZForPlane(metadata, metadata.ImageSize.Planes)),
                    new XAttribute("PositionZUnit", "µm"));

                xPixels.Add(xPlaneEnd);
            }

            // Output the full OME XML to file
            // Removes superfluous whitespace inside the keys but keeps it between other elements for readability
            string omeXmlString = _xDoc.ToString();
            omeXmlString = XmlHeader + omeXmlString;
            // Together these two replacements put each UUID element on the same line as its
            // TiffData tags, with no surrounding whitespace. Other elements keep the indentation
            // from ToString.
            omeXmlString = Regex.Replace(omeXmlString, @"\s+(?=<UUID)", ""); // ↑
            omeXmlString = Regex.Replace(omeXmlString, @"(?<=</UUID>)\s+", ""); // ↓
            // The whole companion is rewritten on every call, so the file on disk always holds the
            // complete document built so far.
            File.WriteAllText(_omeXmlFilePath!, omeXmlString, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            return $"Could not write into ome-tiff companion file. {ex.Message}";
        }

        return null;
    }

    /// <summary>
    /// The key must match the one used in PrepareNewImage exactly. For separate tiles that means
    /// plane 1.
    /// </summary>
    public string GetFilePath(Vector2I tileId, int planeIndex, int viewIndex, int channelIndex)
    {
        ImageFileKey imageKey = new(tileId, planeIndex, viewIndex, channelIndex);
        if (!_filePaths.TryGetValue(imageKey, out string? filePath))
        {
            throw new KeyNotFoundException($"No file path found for tile {tileId}, view {viewIndex}, channel {channelIndex}.");
        }

        return filePath;
    }

    /// <summary>
    /// Requires a prior successful PrepareNewImage, which sets the companion path whose directory
    /// is used here.
    /// </summary>
    public string GetEmptyImagePath() => Path.Combine(Path.GetDirectoryName(_omeXmlFilePath)!, EmptyImageName);

    /// <summary>
    /// Builds the metadata string for one image file. Its root UUID is that file's own UUID, and
    /// its BinaryOnly element names the companion file and companion UUID. A key that was never
    /// prepared throws KeyNotFoundException from the indexer.
    /// </summary>
    public string GetTiffMetadataString(Vector2I tileId, int planeIndex, int viewIndex, int channelIndex)
    {
        ImageFileKey imageKey = new(tileId, planeIndex, viewIndex, channelIndex);

        // Create a minimal OME-XML which references the main companion OME file
        XDocument xDoc = GenerateBaseOmeDoc(_fileGuids[imageKey]);

        XElement xOme = xDoc.Element(XmlNamespace + "OME")!;
        xOme.Add(new XElement(XmlNamespace + "BinaryOnly",
            new XAttribute("MetadataFile", _omeXmlFileName!),
            new XAttribute("UUID", _omeXmlGuid!)
        ));

        return xDoc.ToString();
    }

    /// <summary>
    /// Gives the Z position of a 1-based plane index.
    /// </summary>
    private static double GetCoordinateZForPlane(ImageMetadata metadata, int plane)
    {
        double zCenter = metadata.Coordinates.Z;
        double? zSpacing = metadata.VoxelZSize;

        // Without a Z spacing, every plane gets the same Coordinates.Z.
        if (zSpacing == null)
        {
            // Keep at the starting Z coordinate
            return zCenter;
        }

        // We record positions starting where imaging was centered upon, starting ±(n/2*spacing) from the actual center of the plane
        int planeCount = metadata.ImageSize.Planes;
        // With a single plane both offset terms are zero, so the result is zCenter whatever the
        // direction.
        int direction = metadata.ZStackDirection;

        // Coordinates.Z is treated as the stack centre. Plane 1 is offset by +(n-1)/2*spacing, and
        // each further plane steps one spacing the other way. For example, with 5 planes, spacing
        // 2 and direction 1, plane 1 gives zCenter+4 and plane 5 gives zCenter-4. A direction of -1
        // mirrors this.
        return zCenter + (direction * ((((planeCount - 1) * zSpacing.Value) / 2) - ((plane - 1) * zSpacing.Value)));
    }

    /// <summary>
    /// Builds the root used both for the companion and for each per-file metadata string. Only the
    /// UUID attribute differs between them.
    /// </summary>
    private static XDocument GenerateBaseOmeDoc(string docUUID)
    {
        XDocument xDoc = new(new XDeclaration("1.0", "UTF-8", null));

        // Add the OME element with namespaces
        XElement xOme = new(XmlNamespace + "OME");
        xOme.Add(new XAttribute(XNamespace.Xmlns + "xsi", XmlXsiNamespace));
        xOme.Add(new XAttribute(XmlXsiNamespace + "schemaLocation", XmlXsiSchemaLocation));
        xOme.Add(new XAttribute("UUID", docUUID));
        xDoc.Add(xOme);

        return xDoc;
    }

    /// <summary>
    /// Takes 1-based time point, plane and view but a 0-based channel, and converts all of them to
    /// the 0-based First attributes.
    /// </summary>
    private static XElement GenerateTiffData(int timePoint, int channelIndex, int planeIndex, int viewIndex, int planeCount,
        int viewCount, string fileName, string fileGuid)
    {
        // In case of multiple views and a single channel, we need to account for views in the channel index
        int channel = (channelIndex * viewCount) + (viewIndex - 1);

        // IFD 0 with PlaneCount tells a reader to take that many consecutive IFDs from the named
        // file. For example, the filler call gives FirstT 0, FirstC 0, FirstZ 0 and PlaneCount 1.
        return new XElement(XmlNamespace + "TiffData",
            new XAttribute("FirstT", timePoint - 1),
            new XAttribute("FirstC", channel),
            new XAttribute("FirstZ", planeIndex - 1),
            new XAttribute("IFD", 0),
            new XAttribute("PlaneCount", planeCount),
            new XElement(XmlNamespace + "UUID",
                new XAttribute("FileName", fileName),
                fileGuid));
    }
}

/// <summary>
/// Record struct with value equality over all four fields, so keys built separately in
/// PrepareNewImage, FinalizeNewImage and the getters find the same dictionary entries.
/// </summary>
internal readonly record struct ImageFileKey(Vector2I TileId, int Plane, int View, int Channel);
