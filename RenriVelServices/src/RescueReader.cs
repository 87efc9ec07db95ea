/*
 * ReadAsync finds the saved report for an existing sector image and checks that its format has a
 * flat, full-size layout. It then runs a fresh whole-disk read into a new pass file and hands both
 * files to Merge. Merge checks that both reports share the layout's geometry and that each file's
 * SHA-256 still matches its report. It then copies each sector that is valid only in the new pass
 * into the old image's bytes. The result goes to a new file through a temporary name and is saved
 * with a new report holding per-track counts.
 */
using System.Security.Cryptography;

namespace RenriVel.Services;

/// <summary>
/// Reads a disk a second time and merges the sectors that were missing from an
/// earlier image into a new copy. Earlier valid data is retained, and valid
/// sectors that differ between the two reads are counted as conflicts.
/// </summary>
public static class RescueReader
{
    public static async Task<RescueResult> ReadAsync(GwRunner runner, string sourceImage, GwOptions options)
    {
        var previous = CaptureStore.FindForImage(sourceImage, readOnly: true)
            ?? throw new InvalidOperationException("This image needs a matching RenriVel read report. Read the disk once in RenriVel before using Rescue Read.");
        var layout = DiskLayout.ForFormat(previous.Format);
        if (layout is null || !layout.AcceptsContainer(sourceImage) || previous.ImageLength != layout.ImageSize)
            throw new InvalidOperationException("Rescue Read supports complete-sized, flat IBM PC, Amiga, Atari ST and MSX sector images. Flux and DMK captures remain separate originals.");

        // UTC time to the millisecond plus six GUID hex characters, so two runs in the same
        // millisecond still get distinct pass and rescued names.
        var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6];
        var directory = Path.GetDirectoryName(Path.GetFullPath(sourceImage))!;
        var stem = Path.GetFileNameWithoutExtension(sourceImage);
        var extension = Path.GetExtension(sourceImage);
        var pass = Path.Combine(directory, stem + "-pass-" + id + extension);
        var combined = Path.Combine(directory, stem + "-rescued-" + id + extension);

        // Covers every cylinder, e.g. 80 cylinders gives 0 to 79, with Raw off so the pass is a
        // sector image of the same size as the source.
        var passOptions = options with { StartCyl = 0, EndCyl = layout.Cylinders - 1, Raw = false };
        var arguments = runner.BuildArguments(GwOperation.Read, previous.Format, pass, passOptions);
        var exit = await runner.RunAsync(arguments);
        var second = runner.LastReport;
        // Any bad exit, missing or fatal report, or wrong-sized file stops here, before anything
        // is merged; the source and pass stay on disk.
        if (exit != 0 || second is null || second.Fatal || !File.Exists(pass) || new FileInfo(pass).Length != layout.ImageSize)
            throw new IOException("The new pass could not be combined. The original image and any partial pass have been retained.");
        return Merge(sourceImage, previous, pass, second, combined);
    }

    public static RescueResult Merge(string source, CaptureReport oldReport, string pass,
        CaptureReport newReport, string destination)
    {
        // Hex text of the SHA-256, compared against the strings stored in each report.
        static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
        var layout = DiskLayout.ForFormat(oldReport.Format);
        if (layout is null || !layout.CanMerge || oldReport.Format != newReport.Format)
            throw new InvalidOperationException("The captures do not have the same supported sector layout.");
        // Both reports must be schema 1 and record the same cylinders, heads, bytes per sector and
        // per-track sector counts as the layout.
        foreach (var r in new[] { oldReport, newReport })
            if (r.SchemaVersion != 1 || r.Layout is null || r.Layout.Cylinders != layout.Cylinders ||
                r.Layout.Heads != layout.Heads || r.Layout.BytesPerSector != layout.BytesPerSector ||
                !r.Layout.Sectors.SequenceEqual(layout.Sectors))
                throw new IOException("The saved report geometry does not match this disk format.");
        var one = File.ReadAllBytes(source);
        var two = File.ReadAllBytes(pass);
        if (one.Length != layout.ImageSize || two.Length != layout.ImageSize)
            throw new IOException("Both captures must match the full disk geometry.");
        // Ensures the bytes are exactly those that each report's validity flags describe.
        if (Hash(one) != oldReport.ImageSha256 || Hash(two) != newReport.ImageSha256)
            throw new IOException("A capture has changed since its report was saved; it cannot be safely combined.");
        var collected = oldReport.ValidSectors();
        var secondValid = newReport.ValidSectors();
        if (collected.Length != layout.SectorCount || secondValid.Length != collected.Length)
            throw new IOException("Sector validity information does not match the disk.");

        int recovered = 0;
        // Starts from the conflicts already recorded, so repeated rescues keep earlier ones.
        var conflicts = oldReport.ConflictingSectorIndices.ToHashSet();
        for (int s = 0; s < collected.Length; s++)
        {
            // Sectors lie back to back, e.g. sector 3 with 512-byte sectors starts at byte 1536.
            int offset = s * layout.BytesPerSector;
            // When both reads are valid but differ, the sector is counted as a conflict and the
            // old bytes are kept.
            if (collected[s] && secondValid[s] && !one.AsSpan(offset, layout.BytesPerSector).SequenceEqual(two.AsSpan(offset, layout.BytesPerSector)))
                conflicts.Add(s);
            // Only a sector missing earlier and valid now is copied, and it is then marked
            // collected.
            if (!collected[s] && secondValid[s])
            {
                two.AsSpan(offset, layout.BytesPerSector).CopyTo(one.AsSpan(offset, layout.BytesPerSector));
                collected[s] = true;
                recovered++;
            }
        }
        var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        // Because overwrite is false, an existing destination raises an exception instead of being
        // replaced; the finally block removes the temp file if the write or move fails.
        try { File.WriteAllBytes(temp, one); File.Move(temp, destination, overwrite: false); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Keeps the old report's total if it is larger than the number of indices gathered here.
        int conflictCount = Math.Max(conflicts.Count, oldReport.ConflictingSectors);
        var merged = new CaptureReport
        {
            Operation = "read", Format = oldReport.Format, ImagePath = destination, Layout = layout,
            Sources = [Path.GetFullPath(source), Path.GetFullPath(pass)],
            CollectedSectors = collected, ConflictingSectors = conflictCount,
            ConflictingSectorIndices = conflicts.Order().ToList(),
            PreviousReports = new[] { oldReport.SavedReportPath, newReport.SavedReportPath }.OfType<string>().ToList(),
            Log = [$"Recovered {recovered} sectors; {collected.Count(v => !v)} remain unknown or missing.",
                $"{conflictCount} sectors differed between valid reads; earlier valid data was retained."]
        };
        foreach (var cylinder in Enumerable.Range(0, layout.Cylinders))
        for (int head = 0; head < layout.Heads; head++)
        {
            int count = layout.Sectors[layout.TrackIndex(cylinder, head)];
            int offset = layout.SectorOffset(cylinder, head);
            // SectorOffset is used here as a sector index into collected, not a byte offset.
            int found = collected.Skip(offset).Take(count).Count(v => v);
            // A track missing from a report counts as one attempt, so every track records at least
            // two.
            int attempts = (oldReport.Tracks.GetValueOrDefault($"{cylinder}.{head}")?.Attempts ?? 1) +
                (newReport.Tracks.GetValueOrDefault($"{cylinder}.{head}")?.Attempts ?? 1);
            // GaveUp marks any track that still lacks a sector after the merge.
            merged.Tracks[$"{cylinder}.{head}"] = new TrackCapture { Cylinder = cylinder, Head = head, Expected = count,
                Found = found, Attempts = attempts, GaveUp = found != count };
        }
        merged.Finish(0, false);
        CaptureStore.Save(merged);
        // Remaining is the number of sectors still not valid after the merge.
        return new RescueResult(destination, pass, recovered, collected.Count(v => !v), conflictCount);
    }
}

/// <summary>
/// The result of Rescue Read: a copy of the image with more sectors filled in
/// and the second pass itself kept for reference.
/// </summary>
public sealed record RescueResult(string ImagePath, string PassPath, int Recovered, int Remaining, int Conflicts);
