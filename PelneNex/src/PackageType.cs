namespace PelneNex
{
    /// <summary>
    /// Values are stored in the Content FourCC.Type field for package records.
    /// Must not overlap CommonType values.
    /// </summary>
    public enum PackageType : ushort
    {
        Undefined = 0,
        ImportedObject = 1101,
        TiffMetadata,
        TiffVolumetric,
        StoreJson = 1201,
        StoreBinary,
        Archived = 1301,
        Attached,
        AttachedInline,
        Store = 1401,
        Series,
        Viewer,
        Group,
        Tiff = 1501,
        TiffBinary,
        NodeIndex = 1601,
        ContainerIndex,
    }

    public static class PackageTypeExtensions
    {
        /// <summary>
        /// Primary packages should not be repeated in the same file for the same id.
        /// </summary>
        public static bool IsPrimary(this PackageType type)
        {
            var value = (ushort)type;
            return value > 999 && value < 2000;
        }
    }
}
