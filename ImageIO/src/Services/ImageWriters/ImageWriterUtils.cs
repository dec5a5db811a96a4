/*
 * Builds the names and folders under which each image of an experiment is stored, and picks an
 * image writer for a format. An image name is the position, the separator and the settings
 * profile. Photomanipulated images use a fixed placeholder in place of the profile, which
 * ParseImageName turns back into a null profile. Extra data for an image sits in a sibling folder
 * named after the image plus the optional-data suffix, with an optional subfolder below it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImageIO.Models;
using ImageIO.Services.ImageWriters.BralelorTiffWriter;
using ImageIO.Services.ImageWriters.OMETiffStackWriter;

namespace ImageIO.Services.ImageWriters;

public static class ImageWriterUtils
{
    public const string OptionalDataFolderSuffix = "_Optional";

    public const char NameSeparator = '_';
    public const string SettingsDirectory = "Settings";

    public const string PhotomanipulationSettingsPlaceholderValue = "Photomanipulation";

    /// <summary>
    /// Only formats listed here have a writer, and each mapped type is created through its
    /// parameterless constructor.
    /// </summary>
    private static readonly Dictionary<ImageFormat, Type> ImageWriters = new()
    {
        [ImageFormat.OMETiffStack] = typeof(OMETiffStackWriter.OMETiffStackWriter),
        [ImageFormat.BralelorTiff] = typeof(BralelorTiffWriter.BralelorTiffWriter),
    };

    /// <summary>
    /// Returns a new writer instance on every call, or null for a format with no entry.
    /// </summary>
    public static IImageWriter? GetWriter(ImageFormat format)
        => ImageWriters.TryGetValue(format, out var writerType) ? (IImageWriter)Activator.CreateInstance(writerType)! : null;

    public static string GetImageName(string? settingsProfile, string position, bool isPhotomanipulation)
    {
        // The flag overrides any given profile: position "A1", profile "Fast" and the flag set
        // give "A1_Photomanipulation".
        if (isPhotomanipulation)
        {
            settingsProfile = PhotomanipulationSettingsPlaceholderValue;
        }

        return $"{position}{NameSeparator}{settingsProfile}";
    }

    public static string GetImageName(ImageMetadata metadata) =>
        GetImageName(metadata.SettingsProfile, metadata.Position, metadata.IsPhotomanipulation);

    public static string GetImageDirectory(string? settingsProfile, string position,
        string experimentDirectory, string? optionalModifier, bool isPhotomanipulation = false)
    {
        var imageName = GetImageName(settingsProfile, position, isPhotomanipulation);

        var path = Path.Combine(experimentDirectory, imageName);

        // With a modifier the path moves into the optional-data folder, so the result equals
        // GetImageOptionalDataDirectory for that modifier. Without one it is the image's own
        // folder.
        if (optionalModifier is not null)
        {
            path = Path.Combine(path + OptionalDataFolderSuffix, optionalModifier);
        }

        return path;
    }

    public static string GetImageDirectory(ImageMetadata metadata,
        string experimentDirectory, string? optionalModifier) =>
        GetImageDirectory(metadata.SettingsProfile, metadata.Position, experimentDirectory, optionalModifier,
            metadata.IsPhotomanipulation);

    public static string GetImageOptionalDataDirectory(string? settingsProfile, string position,
        string experimentDirectory, string? optionalModifier, bool isPhotomanipulation = false)
    {
        var imageName = GetImageName(settingsProfile, position, isPhotomanipulation);

        var path = Path.Combine(experimentDirectory, imageName + OptionalDataFolderSuffix);

        if (optionalModifier is not null)
        {
            path = Path.Combine(path, optionalModifier);
        }

        return path;
    }

    public static (string? settingsProfile, string position) ParseImageName(string imageName)
    {
        // Splitting into at most two parts keeps any later separators in the profile, so
        // "A1_Fast_Scan" gives position "A1" and profile "Fast_Scan". A position that itself holds
        // the separator therefore does not come back unchanged.
        var imageNameSplit = imageName.Split(NameSeparator, 2);

        if (imageNameSplit.Length < 2)
        {
            throw new ArgumentException("Invalid image name: " + imageName);
        }

        var position = imageNameSplit[0];
        var settingsProfile = imageNameSplit[1];

        if (settingsProfile == PhotomanipulationSettingsPlaceholderValue)
        {
            settingsProfile = null;
        }

        return (settingsProfile, position);
    }
}
