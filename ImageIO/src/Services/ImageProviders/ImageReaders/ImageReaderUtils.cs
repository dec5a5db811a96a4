using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.ImageReaders.OMETiffStackReader;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.ImageReaders;

/// <summary>
/// Maps image formats to reader types and locates the experiment and position folders for a path.
/// </summary>
public static class ImageReaderUtils
{
    /// <summary>
    /// Readers are created through Activator, so each type needs a public parameterless
    /// constructor.
    /// </summary>
    private static readonly Dictionary<ImageFormat, Type> ImageReaders = new()
    {
        {  ImageFormat.OMETiffStack, typeof(OMETiffStackReader.OMETiffStackReader) },
    };

    public static IImageReader? GetReader(ImageFormat format)
    {
        // Returns a new reader instance on every call.
        if (ImageReaders.TryGetValue(format, out var type))
        {
            // Create an instance of the reader
            return (IImageReader?)Activator.CreateInstance(type);
        }
        return null;
    }

    /// <summary>
    ///     Find a reader for every image format for the given experiment directory, or null if there is no such reader. If there is a compatible reader,
    ///     the <paramref name="reader"/> will be set to the reader instance.
    /// </summary>
    /// <param name="experimentDirectory"></param>
    /// <param name="reader"></param>
    /// <returns>A list of failed readers with a detailed message.</returns>
    public static IImmutableList<(string Reader, string Message)>? FindReaderFor(string experimentDirectory, out IImageReader? reader)
    {
        reader = null;
        var failedReaders = ImmutableArray.CreateBuilder<(string Reader, string Message)>();
        // The first compatible reader in enumeration order wins. A null return means a reader was
        // found. A list means none was, with one message per reader.
        foreach (var kvp in ImageReaders)
        {
            // Create an instance of the reader
            var readerInstance = (IImageReader?)Activator.CreateInstance(kvp.Value);
            if (readerInstance == null)
            {
                throw new Exception("Failed to create instance of image reader " + kvp.Value.Name + ". Make sure it has a parameterless constructor.");
            }

            // A null message from CheckCompatibility means the reader can open the directory.
            var incompatibilityMessage = readerInstance.CheckCompatibility(experimentDirectory);
            if (incompatibilityMessage == null)
            {
                // We found a compatible reader
                reader = readerInstance;
                return null;
            }

            failedReaders.Add((readerInstance.Name, incompatibilityMessage));
        }
        return failedReaders.ToImmutable();
    }

    /// <summary>
    ///     Finds the experiment directory that potentially contains the given file path.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public static string? FindExperimentFor(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        // Start at the file's directory and go up until we find a directory that contains a settings profile and has a "Settings" subdirectory
        var currentDirectory = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);
        while (!string.IsNullOrEmpty(currentDirectory) && Directory.Exists(currentDirectory))
        {
            var childDirectories = Directory.GetDirectories(currentDirectory);

            // Check if any child directory name has the "Pos[#]_[Settings Profile]" format
            var hasValidSettingsAndPosition = childDirectories.Any(d => 
                GetSettingsProfileAndPositionFor(Path.GetFileName(d)) != null);

            if (hasValidSettingsAndPosition)
            {
                // Check if this directory has a "Settings" subdirectory
                var settingsDir = Path.Combine(currentDirectory, "Settings");
                if (Directory.Exists(settingsDir))
                {
                    return currentDirectory;
                }
            }

            // Climbs one level at a time. At the root GetDirectoryName returns null, which ends
            // the loop.
            currentDirectory = Path.GetDirectoryName(currentDirectory);
        }

        return null;
    }

    public static Tuple<string, string>? GetSettingsProfileAndPositionFor(string directoryName)
    {
        if (string.IsNullOrEmpty(directoryName))
        {
            return null;
        }

        // The position folder is named Pos[#]_[Settings Profile], as ImageWriterUtils.GetImageName writes it

        var parts = directoryName.Split('_');
        // Only the first two underscore parts are used. For "A_B_C", parts[0] is "A" and parts[1]
        // is "B". The tuple holds parts[1] first, then parts[0].
        if (parts.Length >= 2)
        {
            var position = parts[0];
            var settingsProfile = parts[1];

            return Tuple.Create(settingsProfile, position);
        }
        return null;
    }

    public static Tuple<string, string>? GetSettingsProfileAndPositionForFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        var experimentDir = FindExperimentFor(filePath);
        if (experimentDir == null)
        {
            return null;
        }

        // The file is in a position folder, but we need to find out which one, going up the directory until we find a folder that matches the expected pattern
        var currentPath = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);
        // Walks up from the path toward the experiment directory. The experiment directory itself
        // is never matched, and the closest matching folder wins.
        while (currentPath != experimentDir)
        {
            var folderName = Path.GetFileName(currentPath);
            var match = GetSettingsProfileAndPositionFor(folderName);
            if (match != null)
            {
                return match;
            }
            currentPath = Path.GetDirectoryName(currentPath);
        }

        return null;
    }
}
