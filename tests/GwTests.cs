/*
 * Integration tests for GwRunner, RescueReader and CaptureStore that run the stubs/gw script
 * against a random disk file named by GW_DISK. GW_BAD lists sector indices, such as "1,20", that
 * the script fails to read. A rescue test first makes a normal read with FirstRead and then
 * changes the disk or GW_BAD before calling RescueReader, so that the pass differs from the first
 * read.
 */
using RenriVel.Services;

// GW_DISK and GW_BAD belong to the whole process, so every test that reads through stubs/gw lives
// in this one class, whose tests run one at a time.
public class GwTests
{
    /// <summary>
    /// Walks up from the test binaries until a folder holds stubs/gw; if none does,
    /// GetDirectoryName finally gives null and Path.Combine throws.
    /// </summary>
    static readonly string Gw = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs", "gw");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and disk.img.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("gw-").FullName;
    readonly GwRunner _runner = new(Gw);

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "stubs", "gw")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    // A simulated ibm.720 disk of random bytes in the stand-in's drive.
    byte[] InsertDisk(string bad)
    {
        // 737280 = 1440 sectors of 512 bytes, the size of an ibm.720 disk.
        var disk = new byte[737280];
        Random.Shared.NextBytes(disk);
        var path = Path.Combine(_folder, "disk.img");
        File.WriteAllBytes(path, disk);
        Environment.SetEnvironmentVariable("GW_DISK", path);
        Environment.SetEnvironmentVariable("GW_BAD", bad);
        return disk;
    }

    async Task<string> FirstRead()
    {
        var image = Path.Combine(_folder, "read.img");
        // A whole-disk read with default options must exit with 0; the read image stays as
        // read.img for the rescue pass to build on.
        Assert.Equal(0, await _runner.RunAsync(_runner.BuildArguments(GwOperation.Read, "ibm.720", image, new GwOptions())));
        return image;
    }

    [Fact]
    public async Task ReadsADiskWithTheTool()
    {
        var disk = InsertDisk("1,20");
        var image = Path.Combine(_folder, "part.img");
        var arguments = _runner.BuildArguments(GwOperation.Read, "ibm.720", image, new GwOptions(0, 1, true));
        // GwOptions(0, 1, true) becomes "--tracks c=0-1 --raw": cylinders 0 to 1 and the raw flag.
        Assert.Equal($"read --format ibm.720 --tracks c=0-1 --raw \"{image}\"", arguments);
        Assert.Equal(0, await _runner.RunAsync(arguments));
        var report = _runner.LastReport!;
        // Cylinders 0-1 on two heads are 4 tracks of 9 sectors, 36 in all; bad sectors 1 and 20
        // leave 34 and fall in tracks 0 and 2, which show as Missing.
        Assert.Equal("34/1440 sectors · 0 tracks retried · 2 incomplete tracks", report.Summary());
        Assert.Equal([TrackState.Missing, TrackState.Read, TrackState.Missing, TrackState.Read],
            report.SnapshotTracks().Select(t => t.State));
        var read = File.ReadAllBytes(image);
        Assert.Equal(disk[..512], read[..512]);
        // An unread sector is zero-filled, and everything past the 36 requested sectors is zero
        // while the file keeps the full disk size.
        Assert.Equal(new byte[512], read[512..1024]);
        Assert.Equal(new byte[737280 - 36 * 512], read[(36 * 512)..]);
        Assert.Equal(report.SavedReportPath, CaptureStore.FindForImage(image)!.SavedReportPath);
    }

    [Fact]
    public async Task AFailedRunStopsWithAnError()
    {
        // Clearing GW_DISK makes the script fail, which gives exit code 1 and the error summary.
        Environment.SetEnvironmentVariable("GW_DISK", null);
        Assert.Equal(1, await _runner.RunAsync($"read --format ibm.720 \"{Path.Combine(_folder, "none.img")}\""));
        Assert.Equal("Stopped with an error", _runner.LastReport!.Summary());
        Assert.Contains("No disk in the drive: set GW_DISK to a flat image file", _runner.LastReport.Log);
    }

    [Fact]
    public async Task RescueReadFillsInTheSectorsThatTheFirstReadMissed()
    {
        var disk = InsertDisk("5,100,1439");
        var image = await FirstRead();
        // Sector 7 fails only in the rescue pass; the first read already has it, so it costs
        // nothing.
        Environment.SetEnvironmentVariable("GW_BAD", "7");
        var result = await RescueReader.ReadAsync(_runner, image, new GwOptions(3, 4, true));
        // Sectors 5, 100 and 1439, missed by the first read, are all recovered; the merged image
        // equals the disk, and the first read's file is left as it was.
        Assert.Equal((3, 0, 0), (result.Recovered, result.Remaining, result.Conflicts));
        Assert.Equal(disk, File.ReadAllBytes(result.ImagePath));
        Assert.NotEqual(disk, File.ReadAllBytes(image));
        var merged = CaptureStore.FindForImage(result.ImagePath)!;
        Assert.Equal("Collected 1440/1440 sectors · 0 conflicts", merged.Summary());
        Assert.Equal([Path.GetFullPath(image), result.PassPath], merged.Sources);
    }

    [Fact]
    public async Task SectorsThatDifferBetweenValidReadsAreConflictsAndKeepTheFirstRead()
    {
        var disk = InsertDisk("9");
        var image = await FirstRead();
        // Byte 600 is in sector 1, so after this flip the rescue pass reads a sector 1 that
        // differs from the first read.
        disk[600] ^= 0xff;
        File.WriteAllBytes(Path.Combine(_folder, "disk.img"), disk);
        Environment.SetEnvironmentVariable("GW_BAD", "");
        var result = await RescueReader.ReadAsync(_runner, image, new GwOptions());
        Assert.Equal((1, 0, 1), (result.Recovered, result.Remaining, result.Conflicts));
        var rescued = File.ReadAllBytes(result.ImagePath);
        // The conflicting sector keeps the first read's byte, the value from before the flip,
        // while sector 9 is filled in from the pass.
        Assert.Equal((byte)(disk[600] ^ 0xff), rescued[600]);
        Assert.Equal(disk[(9 * 512)..(10 * 512)], rescued[(9 * 512)..(10 * 512)]);
        Assert.Equal([1], CaptureStore.FindForImage(result.ImagePath)!.ConflictingSectorIndices);
    }

    [Fact]
    public async Task RescueReadRefusesAnImageWithNoReadReport()
    {
        var image = Path.Combine(_folder, "other.img");
        File.WriteAllBytes(image, new byte[737280]);
        // A disk-sized file with no read report is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RescueReader.ReadAsync(_runner, image, new GwOptions()));
        InsertDisk("");
        var scp = Path.ChangeExtension(await FirstRead(), ".scp");
        File.Copy(Path.Combine(_folder, "read.img"), scp);
        // The report follows the rename to the .scp path, so a missing report is not why this
        // second attempt is refused.
        CaptureStore.FollowRename(Path.Combine(_folder, "read.img"), scp);
        await Assert.ThrowsAsync<InvalidOperationException>(() => RescueReader.ReadAsync(_runner, scp, new GwOptions()));
    }
}
