namespace RenriVel.Services;

/// <summary>One row in the FAT12 root directory, flattened.</summary>
/// <param name="Path">Slash path from the root, e.g. <c>GFX/PALETTES/BASE1.PL</c>.</param>
/// <param name="Name">Last path component, e.g. <c>BASE1.PL</c>.</param>
/// <param name="IsDirectory">True for a directory entry.</param>
/// <param name="Size">File size in bytes (0 for a directory).</param>
/// <param name="Cluster">First FAT12 cluster.</param>
/// <param name="DirectoryOffset">Byte offset of the directory entry inside the disk image.</param>
public sealed record Fat12Entry(
    string Path,
    string Name,
    bool IsDirectory,
    int Size,
    int Cluster,
    int DirectoryOffset)
{
    /// <inheritdoc />
    public override string ToString()
        => IsDirectory ? Path + "/" : $"{Path}    {Size:N0} bytes";
}
