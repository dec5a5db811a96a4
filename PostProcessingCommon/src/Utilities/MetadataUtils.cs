/*
 * Returns a copy of the image metadata whose company name, software name and software version are
 * replaced by this class's constants and by the executing assembly's version. All other fields are
 * carried over by the with expression.
 */
using ImageIO.Models;
using System.Reflection;

namespace PostProcessingCommon.Utilities;

public static class MetadataUtils
{
    private const string CompanyName = "Alrinor Microsystems";
    private const string SoftwareName = "Cyvonex Post-Processing Software";

    private static readonly Version SoftwareVersion = Assembly.GetExecutingAssembly().GetName().Version;

    public static ImageMetadata UpdateSoftwareMetadata(ImageMetadata metadata) =>
        metadata with
        {
            CompanyName = CompanyName,
            SoftwareName = SoftwareName,
            SoftwareVersion = SoftwareVersion
        };
}
