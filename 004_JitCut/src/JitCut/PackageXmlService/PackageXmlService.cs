/*
 * Enums for package storage kinds and virtual disk allocation, each with explicit numeric values.
 */
namespace JitCut.PackageXmlService
{
    public enum PackageType
    {
        Vhd = 0,
        LocalDisk = 1,
        FlexDisk = 2,
        Cloud = 3,
        LwCloud = 4,
        Appv = 5
    }

    public enum VirtualDiskType
    {
        Fixed = 0,
        Expandable = 1
    }
}
