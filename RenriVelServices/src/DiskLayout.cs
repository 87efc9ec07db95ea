/*
 * Reads a disk format's geometry from a DiskDefs config file and answers size and offset questions
 * about it. In a name such as "ibm.1440", the part before the dot picks the file and the part
 * after it picks the disk block. Sector counts are held per track at index cylinder times heads
 * plus head.
 */
using System.Text.RegularExpressions;

namespace RenriVel.Services;

/// <summary>Geometry declared by the selected DiskDefs format.</summary>
public sealed record DiskLayout(int Cylinders, int Heads, int[] Sectors, int BytesPerSector, bool CanMerge)
{
    public int SectorCount => Sectors.Sum();
    /// <summary>
    /// Example: 80 cylinders, 2 heads, 18 sectors per track and 512 bytes give 2880 sectors and
    /// 1474560 bytes.
    /// </summary>
    public long ImageSize => (long)SectorCount * BytesPerSector;
    public int TrackIndex(int cylinder, int head) => cylinder * Heads + head;
    /// <summary>
    /// Sums the counts of all earlier tracks; with 2 heads and 9 sectors per track, cylinder 1 head
    /// 0 is track 2 and starts at sector 18.
    /// </summary>
    public int SectorOffset(int cylinder, int head)
    {
        int offset = 0;
        foreach (var count in Sectors.Take(TrackIndex(cylinder, head)))
            offset += count;
        return offset;
    }
    public bool AcceptsContainer(string path) =>
        CanMerge && Path.GetExtension(path).ToLowerInvariant() is ".img" or ".ima" or ".adf" or ".st";
    public static DiskLayout? ForFormat(string format)
    {
        // Specs are comma-separated "first[-last][.head]" parts; "0-39.1" matches cylinders 0 to
        // 39 on head 1 only, and malformed parts are ignored.
        static bool Matches(string spec, int cylinder, int head)
        {
            if (spec == "*") return true;
            foreach (var part in spec.Split(','))
            {
                var m = Regex.Match(part, @"^(\d+)(?:-(\d+))?(?:\.(\d+))?$");
                if (!m.Success) continue;
                var first = int.Parse(m.Groups[1].Value);
                var last = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : first;
                if (cylinder >= first && cylinder <= last && (!m.Groups[3].Success || int.Parse(m.Groups[3].Value) == head))
                    return true;
            }
            return false;
        }
        var dot = format.IndexOf('.');
        // No dot, or a dot in first place, leaves no prefix to pick a file with.
        if (dot < 1) return null;
        var file = "diskdefs_" + format[..dot] + ".cfg";
        var definition = CfgParser.ReadDefinition(file);
        if (definition is null) return null;
        var block = Regex.Match(definition, @"^disk\s+" + Regex.Escape(format[(dot + 1)..]) + @"\s*\r?\n(?<body>[\s\S]*?)^end\s*$", RegexOptions.Multiline);
        if (!block.Success) return null;
        var body = block.Groups["body"].Value;
        // Takes the first key=number in the block, so a missing key reads as 0 and fails the range
        // check.
        int Value(string key) => int.TryParse(Regex.Match(body, @"\b" + key + @"\s*=\s*(\d+)").Groups[1].Value, out var v) ? v : 0;
        int cylinders = Value("cyls"), heads = Value("heads");
        if (cylinders is < 1 or > 256 || heads is < 1 or > 2)
            return null;
        var array = new int[cylinders * heads];
        int bytes = 0;
        bool variable = false;
        foreach (Match tracks in Regex.Matches(body, @"tracks\s+(\S+)\s+(\S+)\s*\r?\n([\s\S]*?)\s+end"))
        {
            var spec = tracks.Groups[1].Value;
            var encoding = tracks.Groups[2].Value;
            var content = tracks.Groups[3].Value;
            if (!int.TryParse(Regex.Match(content, @"\bsecs\s*=\s*(\d+)").Groups[1].Value, out int count)) continue;
            // Without bps, c64.gcr tracks default to 256 bytes and others to 512; a size that
            // differs from the previous block marks the layout variable.
            int sectorSize = int.TryParse(Regex.Match(content, @"\bbps\s*=\s*(\d+)").Groups[1].Value, out int b) ? b : encoding == "c64.gcr" ? 256 : 512;
            if (bytes != 0 && bytes != sectorSize) variable = true;
            bytes = sectorSize;
            for (int c = 0; c < cylinders; c++)
                for (int h = 0; h < heads; h++)
                    if (Matches(spec, c, h) && (spec != "*" || array[c * heads + h] == 0))
                        array[c * heads + h] = count;
        }
        // Merging needs every track to have the same nonzero sector count.
        bool complete = array.All(n => n > 0 && n == array[0]);
        bool mergeableFormat = format is "ibm.160" or "ibm.180" or "ibm.320" or "ibm.360" or "ibm.720"
            or "ibm.800" or "ibm.dmf" or "msx.2dd" or "ibm.1200" or "ibm.1440" or "ibm.1680" or "ibm.2880" or "amiga.amigados" or "amiga.amigados_hd";
        bool atarist = format.StartsWith("atarist.");
        return new(cylinders, heads, array, bytes == 0 ? 512 : bytes, (mergeableFormat || atarist) && complete && !variable);
    }
}
