using System.Buffers.Binary;

namespace RenriVel.Services;

/// <summary>
/// A parsed FAT12 BIOS parameter block, strictly validated so that only
/// plausible, mountable geometries are accepted.
/// </summary>
public sealed record Fat12Bpb(
    int BytesPerSector,
    int SectorsPerCluster,
    int Reserved,
    int Fats,
    int RootEntries,
    int TotalSectors,
    int SectorsPerFat,
    int SectorsPerTrack,
    int Heads,
    byte Media)
{
    /// <summary>
    /// Root-directory length in sectors, rounded up.
    /// </summary>
    public int RootSectors => (RootEntries * 32 + BytesPerSector - 1) / BytesPerSector;

    /// <summary>First sector of the root directory.</summary>
    public int RootStart => Reserved + Fats * SectorsPerFat;

    /// <summary>First sector of cluster 2 — the start of the data area.</summary>
    public int DataStart => RootStart + RootSectors;

    /// <summary>Data clusters; FAT12 cluster numbers run 2..Clusters+1.</summary>
    public int Clusters => (TotalSectors - DataStart) / SectorsPerCluster;

    /// <summary>Bytes per cluster.</summary>
    public int ClusterBytes => SectorsPerCluster * BytesPerSector;

    /// <summary>
    /// Parses and validates the first 512 bytes of an image against the given
    /// length; <c>null</c> for anything the bundled firmware would not mount.
    /// </summary>
    public static Fat12Bpb? Read(ReadOnlySpan<byte> header, long imageLength)
    {
        if (header.Length < 512)
            return null;

        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(header[11..]);
        int sectorsPerCluster = header[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(header[14..]);
        int fats = header[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(header[17..]);
        int total16 = BinaryPrimitives.ReadUInt16LittleEndian(header[19..]);
        uint total32 = BinaryPrimitives.ReadUInt32LittleEndian(header[32..]);
        // A zero 16-bit sector count defers to the 32-bit field at offset 32; a value above
        // int.MaxValue becomes 0, so the totalSectors < 1 check rejects it.
        int totalSectors = total16 != 0 ? total16 : (total32 <= int.MaxValue ? (int)total32 : 0);
        int sectorsPerFat = BinaryPrimitives.ReadUInt16LittleEndian(header[22..]);
        int sectorsPerTrack = BinaryPrimitives.ReadUInt16LittleEndian(header[24..]);
        int heads = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);

        bool badGeometry =
            bytesPerSector is not (512 or 1024 or 2048 or 4096)
            || sectorsPerCluster is < 1 or > 128 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0
            || reserved is < 1 or > 32
            || fats is < 1 or > 2
            || rootEntries is < 1 or > 4096
            || totalSectors < 1
            || sectorsPerFat is < 1 or > 128
            || sectorsPerTrack is < 1 or > 64
            || heads is < 1 or > 2;
        // The product is taken as long so large counts cannot overflow, and the image must be
        // exactly the declared size.
        if (badGeometry || header[21] < 0xF0 || (long)totalSectors * bytesPerSector != imageLength)
            return null;

        // Example: 1 reserved sector, 2 FATs of 9 sectors and 224 root entries of 512-byte sectors
        // give RootStart 19 and DataStart 33.
        var bpb = new Fat12Bpb(bytesPerSector, sectorsPerCluster, reserved, fats, rootEntries,
            totalSectors, sectorsPerFat, sectorsPerTrack, heads, header[21]);
        int clusters = bpb.Clusters;
        // A data area at or past the image end leaves zero or negative clusters, and 4085 or more
        // clusters would make the volume FAT16, so both are refused.
        if (bpb.DataStart >= totalSectors || clusters is < 1 or >= 4085)
            return null;

        // FAT12 takes 1.5 bytes per entry; the FAT must hold every data
        // cluster plus its two header entries.
        if ((long)sectorsPerFat * bytesPerSector * 2 / 3 < clusters + 2)
            return null;

        return bpb;
    }
}
