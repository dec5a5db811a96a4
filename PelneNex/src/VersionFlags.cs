namespace PelneNex.FileFormat;

/// <summary>
/// Flags of the <see cref="Record.Version"/> field that tell which headers and footers a package or container has.
/// </summary>
[Flags]
public enum VersionFlags : ushort
{
    PackageHeader = 2048,
    PackageFooter = 4096,
    ContainerHeader = 8192,
    ContainerFooter = 16384,
}
