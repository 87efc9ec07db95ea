using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriVel.Services;

public sealed class Fat12Image
{
    byte[] _data;
    public string? SourcePath { get; }
    public Fat12Bpb Bpb { get; }
    public string Label => Encoding.ASCII.GetString(_data, 43, 11).Trim();
    public long FreeBytes => Enumerable.Range(2, Bpb.Clusters).Count(c => Fat(c) == 0) * (long)Bpb.ClusterBytes;
    public bool Modified { get; private set; }

    private Fat12Image(byte[] bytes, string? source)
    {
        Bpb = Fat12Bpb.Read(bytes, bytes.Length) ?? throw new InvalidDataException("This image is not a supported FAT12 floppy.");
        _data = bytes;
        SourcePath = source;
        int fat = Bpb.Reserved * Bpb.BytesPerSector;
        if (_data[fat] != Bpb.Media || _data[fat + 1] != 0xff || _data[fat + 2] != 0xff)
            throw new InvalidDataException("The FAT header does not match the boot sector.");
    }

    public static Fat12Image Open(string path)
    {
        if (new FileInfo(path).Length > 32L * 1024 * 1024) throw new InvalidDataException("This is larger than a FAT12 floppy image.");
        return new Fat12Image(File.ReadAllBytes(path), Path.GetFullPath(path));
    }

    public static bool CanOpen(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var boot = new byte[512];
            if (stream.Read(boot) != boot.Length) return false;
            var bpb = Fat12Bpb.Read(boot, stream.Length);
            if (bpb is null) return false;
            stream.Position = bpb.Reserved * bpb.BytesPerSector;
            return stream.ReadByte() == bpb.Media && stream.ReadByte() == 0xff && stream.ReadByte() == 0xff;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public IReadOnlyList<Fat12Entry> Entries()
    {
        var entries = new List<Fat12Entry>();
        var visited = new HashSet<int>();
        void Walk(int cluster, string parent, int depth)
        {
            if (depth > 64 || (cluster != 0 && !visited.Add(cluster))) throw new InvalidDataException("The directory contains a cycle or excessive nesting.");
            foreach (int item in DirectoryOffsets(cluster))
            {
                byte first = _data[item], attributes = _data[item + 11];
                if (first == 0) break;
                if (first == 0xe5 || attributes == 0x0f || (attributes & 8) != 0 || Encoding.ASCII.GetString(_data, item, 8).TrimEnd() is "." or "..") continue;
                string name = Encoding.ASCII.GetString(_data, item, 8).TrimEnd();
                string extension = Encoding.ASCII.GetString(_data, item + 8, 3).TrimEnd();
                if (extension.Length > 0) name += "." + extension;
                if (name.IndexOfAny(['/', '\\', ':', '\0']) >= 0) throw new InvalidDataException("A directory entry contains an invalid filename.");
                int firstCluster = U16(item + 26);
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(item + 28));
                if (size > int.MaxValue) throw new InvalidDataException("A file length is invalid.");
                var entry = new Fat12Entry(parent + name, name, (attributes & 0x10) != 0, (int)size, firstCluster, item);
                entries.Add(entry);
                if (entry.IsDirectory)
                {
                    if (firstCluster < 2) throw new InvalidDataException("A directory cluster is invalid.");
                    Walk(firstCluster, entry.Path + "/", depth + 1);
                }
            }
        }
        Walk(0, "", 0);
        return entries;
    }

    public byte[] ReadFile(Fat12Entry entry)
    {
        if (entry.IsDirectory) throw new InvalidOperationException("Select a file to extract.");
        if (!Entries().Any(candidate => candidate == entry)) throw new InvalidDataException("The selected entry is not part of this image.");
        if (entry.Size > (long)Bpb.Clusters * Bpb.ClusterBytes) throw new InvalidDataException("File size exceeds the disk capacity.");
        var output = new byte[entry.Size];
        int offset = 0;
        foreach (int cluster in Chain(entry.Cluster))
        {
            int length = Math.Min(Bpb.ClusterBytes, output.Length - offset);
            _data.AsSpan(ClusterOffset(cluster), length).CopyTo(output.AsSpan(offset));
            offset += length;
            if (offset == output.Length) break;
        }
        if (offset != output.Length) throw new InvalidDataException("The file has an incomplete cluster chain.");
        return output;
    }

    public IReadOnlyList<string> ImportFiles(IEnumerable<string> paths)
    {
        int fatBytes = Bpb.SectorsPerFat * Bpb.BytesPerSector, fat = Bpb.Reserved * Bpb.BytesPerSector;
        for (int copy = 1; copy < Bpb.Fats; copy++) if (!_data.AsSpan(fat, fatBytes).SequenceEqual(_data.AsSpan(fat + copy * fatBytes, fatBytes))) throw new InvalidDataException("FAT copies differ. Browse or extract files, but do not edit this image.");
        var original = (byte[])_data.Clone();
        var imported = new List<string>();
        try
        {
            foreach (string source in paths)
            {
                var file = new FileInfo(source); if (file.Length > FreeBytes) throw new IOException($"There is not enough free space for {Path.GetFileName(source)}.");
                byte[] bytes = File.ReadAllBytes(source);
                var existing = Entries().Where(e => !e.Path.Contains('/')).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                string name = ShortName(Path.GetFileName(source), existing);
                int entryOffset = DirectoryOffsets(0).FirstOrDefault(o => _data[o] is 0 or 0xe5, -1);
                if (entryOffset < 0) throw new IOException("The root directory is full.");
                int needed = (bytes.Length + Bpb.ClusterBytes - 1) / Bpb.ClusterBytes;
                var clusters = Enumerable.Range(2, Bpb.Clusters).Where(c => Fat(c) == 0).Take(needed).ToArray();
                if (clusters.Length != needed) throw new IOException($"There is not enough free space for {name}.");
                for (int i = 0; i < clusters.Length; i++)
                {
                    SetFat(clusters[i], i + 1 == clusters.Length ? 0xfff : clusters[i + 1]);
                    int offset = ClusterOffset(clusters[i]);
                    Array.Clear(_data, offset, Bpb.ClusterBytes);
                    int start = i * Bpb.ClusterBytes;
                    bytes.AsSpan(start, Math.Min(Bpb.ClusterBytes, bytes.Length - start)).CopyTo(_data.AsSpan(offset));
                }
                Array.Clear(_data, entryOffset, 32);
                string body = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name).TrimStart('.');
                Encoding.ASCII.GetBytes(body.PadRight(8) + extension.PadRight(3)).CopyTo(_data, entryOffset);
                _data[entryOffset + 11] = 0x20;
                Put16(entryOffset + 26, clusters.Length == 0 ? 0 : clusters[0]);
                BinaryPrimitives.WriteUInt32LittleEndian(_data.AsSpan(entryOffset + 28), (uint)bytes.Length);
                var timestamp = DateTime.Now;
                Put16(entryOffset + 22, timestamp.Hour << 11 | timestamp.Minute << 5 | timestamp.Second / 2);
                Put16(entryOffset + 24, Math.Clamp(timestamp.Year - 1980, 0, 127) << 9 | timestamp.Month << 5 | timestamp.Day);
                imported.Add(name);
            }
            Modified = true;
            return imported;
        }
        catch { _data = original; throw; }
    }

    public void SaveCopy(string path)
    {
        string target = Path.GetFullPath(path);
        if (SourcePath is not null && string.Equals(target, SourcePath, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException("Choose a different filename. The original image is kept unchanged.");
        using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        destination.Write(_data);
        Modified = false;
    }

    public static Fat12Image Create(string format, string label = "HAMSTER")
    {
        var layout = DiskLayout.ForFormat(format) ?? throw new InvalidOperationException("Choose a standard IBM PC floppy format.");
        if (!format.StartsWith("ibm.", StringComparison.Ordinal) || layout.BytesPerSector != 512 || !layout.CanMerge) throw new InvalidOperationException("Choose a standard IBM PC floppy format.");
        int sectors = layout.SectorCount;
        int sectorsPerCluster = format is "ibm.320" or "ibm.360" or "ibm.720" or "ibm.2880" ? 2 : 1;
        int rootEntries = format is "ibm.160" or "ibm.180" ? 64 : format == "ibm.2880" ? 240 : sectors <= 1440 ? 112 : 224;
        int rootSectors = (rootEntries * 32 + 511) / 512;
        int fatSectors = 1;
        while (fatSectors * 512 * 2 / 3 < (sectors - 1 - 2 * fatSectors - rootSectors) / sectorsPerCluster + 2) fatSectors++;
        byte media = format switch { "ibm.160" => 0xfe, "ibm.180" => 0xfc, "ibm.320" => 0xff, "ibm.360" => 0xfd,
            "ibm.720" or "ibm.1200" => 0xf9, _ => 0xf0 };
        var bytes = new byte[sectors * 512];
        void Put(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset), (ushort)value);
        bytes[0] = 0xeb; bytes[1] = 0x3c; bytes[2] = 0x90; Encoding.ASCII.GetBytes("HMWZL1.0").CopyTo(bytes, 3);
        Put(11, 512); bytes[13] = (byte)sectorsPerCluster; Put(14, 1); bytes[16] = 2; Put(17, rootEntries); Put(19, sectors); bytes[21] = media;
        Put(22, fatSectors); Put(24, layout.Sectors.First()); Put(26, layout.Heads); bytes[38] = 0x29;
        Random.Shared.NextBytes(bytes.AsSpan(39, 4));
        label = Regex.Replace(label.ToUpperInvariant(), "[^A-Z0-9 _-]", "_"); label = label[..Math.Min(11, label.Length)];
        Encoding.ASCII.GetBytes(label.PadRight(11)).CopyTo(bytes, 43); Encoding.ASCII.GetBytes("FAT12   ").CopyTo(bytes, 54);
        bytes[62] = 0xfa; bytes[63] = 0xf4; bytes[64] = 0xeb; bytes[65] = 0xfd; bytes[510] = 0x55; bytes[511] = 0xaa;
        for (int i = 0; i < 2; i++) { int fat = (1 + i * fatSectors) * 512; bytes[fat] = media; bytes[fat + 1] = bytes[fat + 2] = 0xff; }
        int rootOffset = (1 + 2 * fatSectors) * 512;
        Encoding.ASCII.GetBytes(label.PadRight(11)).CopyTo(bytes, rootOffset); bytes[rootOffset + 11] = 0x08;
        return new Fat12Image(bytes, null);
    }

    IEnumerable<int> DirectoryOffsets(int cluster)
    {
        if (cluster == 0) for (int i = 0; i < Bpb.RootEntries; i++) yield return Bpb.RootStart * Bpb.BytesPerSector + i * 32;
        else foreach (int item in Chain(cluster)) for (int i = 0; i < Bpb.ClusterBytes; i += 32) yield return ClusterOffset(item) + i;
    }
    IEnumerable<int> Chain(int first)
    {
        if (first == 0) yield break;
        var seen = new HashSet<int>();
        for (int cluster = first; ; )
        {
            if (cluster < 2 || cluster >= Bpb.Clusters + 2 || !seen.Add(cluster)) throw new InvalidDataException("A cluster chain is invalid or contains a cycle.");
            yield return cluster;
            int next = Fat(cluster);
            if (next >= 0xff8) yield break;
            if (next is 0xff7 or 0 or 1) throw new InvalidDataException("A file references a bad or free cluster.");
            cluster = next;
        }
    }
    int ClusterOffset(int cluster) => (Bpb.DataStart + (cluster - 2) * Bpb.SectorsPerCluster) * Bpb.BytesPerSector;
    int U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(offset));
    void Put16(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(offset), (ushort)value);
    int Fat(int cluster) { int pos = Bpb.Reserved * Bpb.BytesPerSector + cluster + cluster / 2; int raw = U16(pos); return cluster % 2 == 0 ? raw & 0xfff : raw >> 4; }
    void SetFat(int cluster, int value) { for (int copy = 0; copy < Bpb.Fats; copy++) { int pos = (Bpb.Reserved + copy * Bpb.SectorsPerFat) * Bpb.BytesPerSector + cluster + cluster / 2; int raw = U16(pos); Put16(pos, cluster % 2 == 0 ? raw & 0xf000 | value : raw & 0xf | value << 4); } }
    static string ShortName(string name, HashSet<string> taken)
    {
        static string Clean(string s) => Regex.Replace(s.ToUpperInvariant(), @"[^A-Z0-9!#$%&'()\-@^_`{}~]", "_");
        string body = Clean(Path.GetFileNameWithoutExtension(name)), ext = Clean(Path.GetExtension(name).TrimStart('.'));
        if (body.Length == 0) body = "FILE"; ext = ext[..Math.Min(3, ext.Length)];
        string Join(string s) => s + (ext.Length == 0 ? "" : "." + ext);
        string candidate = Join(body[..Math.Min(8, body.Length)]);
        if (!taken.Contains(candidate)) return candidate;
        for (int n = 1; n < 10000; n++) { string suffix = "~" + n; candidate = Join(body[..Math.Min(8 - suffix.Length, body.Length)] + suffix); if (!taken.Contains(candidate)) return candidate; }
        throw new IOException("No free DOS filename is available.");
    }
}
