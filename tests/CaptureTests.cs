/*
 * Checks the capture-report pipeline from outside: DiskLayout geometry, and how CaptureReport
 * turns the floppy tool's output lines into track states, valid-sector maps and summaries. It also
 * checks how reports replay and carry over between runs, how CaptureStore files them beside an
 * image, and how FormatProbeResult scores a probe. Most tests build a report with Feed, which
 * parses a command line and pushes lines one by one as a live run would.
 */
using RenriVel.Services;

public class CaptureTests
{
    /// <summary>
    /// FromCommand can return null, so this helper suits only commands that produce a report.
    /// </summary>
    static CaptureReport Feed(string command, params string[] lines)
    {
        var report = CaptureReport.FromCommand(command)!;
        foreach (var line in lines) report.Feed(line);
        return report;
    }

    /// <summary>
    /// Four tracks of sample output: one clean, one retried up to 9/9, one left at 8/9 with no
    /// further line, and one that gives up after 5/9.
    /// </summary>
    static readonly string[] ShortRead =
    [
        "T0.0: ibm.mfm (9/9 sectors)", "T0.1: ibm.mfm (7/9 sectors)", "T0.1: ibm.mfm (9/9 sectors)",
        "T1.0: ibm.mfm (8/9 sectors)", "T1.1: ibm.mfm (5/9 sectors)", "T1.1: Giving up: 4 sectors missing",
    ];

    static TrackState[] States(CaptureReport report) => report.SnapshotTracks().Select(t => t.State).ToArray();

    [Fact]
    public void GivesTheGeometryOfAFormat()
    {
        var layout = DiskLayout.ForFormat("ibm.1440")!;
        Assert.Equal((80, 2, 512), (layout.Cylinders, layout.Heads, layout.BytesPerSector));
        // 80 cylinders × 2 heads gives 160 tracks of 18 sectors, so 2880 sectors and 2880 × 512 =
        // 1474560 bytes.
        Assert.Equal(2880, layout.SectorCount);
        Assert.Equal(1474560, layout.ImageSize);
        // The track index is cylinder × heads + head, 3 × 2 + 1 = 7, and that track's first sector
        // is 7 × 18 = 126.
        Assert.Equal(7, layout.TrackIndex(3, 1));
        Assert.Equal(126, layout.SectorOffset(3, 1));
        Assert.True(layout.AcceptsContainer("disk.IMG"));
        Assert.False(layout.AcceptsContainer("disk.scp"));
        Assert.Equal(22, DiskLayout.ForFormat("amiga.amigados_hd")!.Sectors[159]);
    }

    /// <summary>
    /// Covers an unknown family, a size that is not listed, and an empty family name.
    /// </summary>
    [Theory]
    [InlineData("nosuch.720")]
    [InlineData("ibm.144")]
    [InlineData(".1440")]
    public void AnUnknownFormatHasNoLayout(string format) => Assert.Null(DiskLayout.ForFormat(format));

    [Fact]
    public void ReportsALiveCaptureTrackByTrack()
    {
        // The quoted path, spaces included, becomes ImagePath; c=0-1 limits the run to four tracks
        // of nine sectors, 36 in all.
        var report = Feed("read --format ibm.360 --tracks c=0-1 \"/no such dir/disk.img\"", ShortRead);
        Assert.Equal("/no such dir/disk.img", report.ImagePath);
        // T1.0 stays Reading because no later line closes it.
        Assert.Equal([TrackState.Read, TrackState.Retried, TrackState.Reading, TrackState.Missing], States(report));
        // ValidSectors spans the whole 720-sector disk, but only sectors 0 to 17 of the two
        // complete tracks are true.
        Assert.Equal(Enumerable.Range(0, 720).Select(s => s < 18), report.ValidSectors());
        Assert.Equal("31/36 sectors · 1 tracks retried · 1 incomplete tracks", report.Summary());
        // 9 + 9 + 8 + 5 = 31 sectors decoded. Finishing turns the open T1.0 into Missing, raising
        // the incomplete count to 2.
        report.Finish(0, false);
        Assert.Equal(TrackState.Missing, States(report)[2]);
        Assert.Equal("31/36 sectors · 1 tracks retried · 2 incomplete tracks", report.Summary());
        var text = report.ToText();
        Assert.Contains("Track 0.1: Retried, 9/9 sectors, 2 attempts", text);
        Assert.EndsWith("T1.1: Giving up: 4 sectors missing" + Environment.NewLine, text);
    }

    [Fact]
    public void ASectorMapDecidesValidityByTheCylindersItPrints()
    {
        // Tens digits sit on the Cyl-> row and units on the H. S row, column by column, so the
        // columns read 8, 9 and 10.
        var report = Feed("read --format ibm.360 disk.img", "T8.0: ibm.mfm (9/9 sectors)",
            "Cyl-> 0 1", "H. S: 890", "0. 0: X..", "0. 1: ...");
        Assert.Equal([8, 9, 10], report.MapCylinders!);
        // Cylinder 8 head 0 starts at 144: its map rows mark sector 0 bad and sector 1 good, and
        // the rest keep the 9/9 count, giving 145 to 152. Cylinders 9 and 10 add their sectors 0
        // and 1 at 162 and 180.
        var valid = report.ValidSectors();
        // Map rows outrank the track count of cylinder 8; cylinder 0, absent from the map, stays invalid.
        Assert.Equal([.. Enumerable.Range(145, 8), 162, 163, 180, 181], Enumerable.Range(0, valid.Length).Where(i => valid[i]));
        Assert.Equal("12/720 sectors · 0 tracks retried · 0 incomplete tracks", report.Summary());
        // A later unexpected-sector line on that track withdraws sector 163.
        report.Feed("T9.0: Ignoring unexpected sector");
        Assert.False(report.ValidSectors()[163]);
    }

    [Fact]
    public void SummarySaysHowTheRunEnded()
    {
        // The fatal line alone sets the summary; Finish is never called.
        var fatal = Feed("read --format ibm.360 disk.img", "T0.0: ibm.mfm (9/9 sectors)", "** FATAL ERROR: no index");
        Assert.Equal("Stopped with an error", fatal.Summary());
        var cancelled = Feed("read --format ibm.360 disk.img", ShortRead);
        cancelled.Finish(null, true);
        Assert.Equal("Cancelled — partial capture retained", cancelled.Summary());
        Assert.Equal("No sectors decoded — check format, disk and drive setup",
            Feed("read --format ibm.360 disk.img", "T0.0: ibm.mfm (0/9 sectors)").Summary());
        // With --raw the same zero-sector read is reported as of unknown completeness instead.
        Assert.Equal("Capture saved — sector completeness unknown",
            Feed("read --format ibm.360 --raw disk.img", "T0.0: ibm.mfm (0/9 sectors)").Summary());
        Assert.Equal("Erase complete", Feed("erase --format ibm.360").Summary());
    }

    [Fact]
    public void ReplaysASavedTextReportOrARawLog()
    {
        var live = Feed("read --format ibm.360 disk.img", ShortRead);
        live.Finish(1, false);
        // The saved text's own format and exit code win over the ibm.720 passed in.
        var replayed = CaptureReport.Replay(live.ToText(), "ibm.720");
        Assert.Equal("ibm.360", replayed.Format);
        Assert.Equal(1, replayed.ExitCode);
        Assert.Equal(live.SnapshotTracks(), replayed.SnapshotTracks());
        Assert.Equal("Stopped with an error", replayed.Summary());

        // With a raw log, the given format and operation are used, and the open T1.0 ends as
        // Missing, as Finish would leave it.
        var raw = CaptureReport.Replay(string.Join("\r\n", ShortRead), "ibm.360", "write");
        Assert.Equal("write", raw.Operation);
        Assert.Equal([TrackState.Read, TrackState.Retried, TrackState.Missing, TrackState.Missing], States(raw));
    }

    [Fact]
    public void ARepeatedWriteCarriesEarlierTrackResultsOver()
    {
        var first = Feed("write --format ibm.360 disk.img", "T0.0: Writing Track", "T0.1: Writing Track", "Failed to verify Track 0.1");
        first.SavedReportPath = "first.json";
        Assert.Equal([TrackState.Written, TrackState.Failed], States(first));
        var second = Feed("write --format ibm.360 disk.img");
        // ContinueFrom records the earlier saved path and copies its tracks: the rewrite brings
        // T0.1 to 2 attempts while first still shows Failed.
        second.ContinueFrom(first);
        Assert.Equal(["first.json"], second.PreviousReports);
        second.Feed("T0.1: Writing Track");
        second.Feed("All tracks verified");
        Assert.Equal([TrackState.Verified, TrackState.Verified], States(second));
        Assert.Equal(2, second.SnapshotTracks()[1].Attempts);
        Assert.Equal(TrackState.Failed, States(first)[1]);
        Assert.Equal("Write complete — verified", second.Summary());

        var read = Feed("read --format ibm.360 disk.img");
        read.ContinueFrom(Feed("read --format ibm.360 disk.img", ShortRead));
        // A read report carries no tracks over from an earlier read.
        Assert.Empty(read.Tracks);
    }

    [Fact]
    public void KeepsReportsBesideTheirImage()
    {
        var folder = Directory.CreateTempSubdirectory("store-").FullName;
        var image = Path.Combine(folder, "disk.img");
        File.WriteAllBytes(image, new byte[737280]);
        var report = Feed($"read --format ibm.360 \"{image}\"", ShortRead);
        report.Finish(0, false);
        // Save returns the text report's path, whose content is exactly ToText.
        var text = CaptureStore.Save(report);
        Assert.Equal(report.ToText(), File.ReadAllText(text));
        var found = CaptureStore.FindForImage(image)!;
        Assert.Equal(report.SavedReportPath, found.SavedReportPath);
        Assert.Equal(report.SnapshotTracks(), found.SnapshotTracks());

        var renamed = Path.Combine(folder, "renamed.img");
        File.Move(image, renamed);
        // After FollowRename the report is found under the new name, lists the old saved report as
        // previous, and logs the rename last.
        CaptureStore.FollowRename(image, renamed);
        var followed = CaptureStore.FindForImage(renamed)!;
        Assert.Equal(renamed, followed.ImagePath);
        Assert.Equal([report.SavedReportPath!], followed.PreviousReports);
        Assert.Equal("[image renamed from disk.img]", followed.Log[^1]);
    }

    [Fact]
    public void OnlyAReadReportOfTheSameContentMatchesAnImage()
    {
        var image = Path.Combine(Directory.CreateTempSubdirectory("store-").FullName, "disk.img");
        File.WriteAllBytes(image, new byte[737280]);
        var write = Feed($"write --format ibm.360 \"{image}\"", "T0.0: Writing Track");
        write.Finish(0, false);
        CaptureStore.Save(write);
        // By default only read reports match an image, so this write report is passed over until
        // readOnly is false.
        Assert.Null(CaptureStore.FindForImage(image));
        Assert.Equal("write", CaptureStore.FindForImage(image, readOnly: false)!.Operation);
        // Appending changes the image's content, after which no stored report matches it.
        File.AppendAllText(image, "edited");
        Assert.Null(CaptureStore.FindForImage(image, readOnly: false));
    }

    [Fact]
    public void ScoresAProbeReadAgainstAFormat()
    {
        var full = "T0.0: ibm.mfm (9/9 sectors)\nT0.1: ibm.mfm (9/9 sectors)\nT1.0: ibm.mfm (9/9 sectors)\nT1.1: ibm.mfm (9/9 sectors)";
        Assert.Equal(new FormatProbeResult(100, 4, 0, true), FormatProbeResult.Evaluate(full, "ibm.360", 0));
        // 31 of 36 sectors gives a score of 86, with two full tracks and two short ones.
        Assert.Equal(new FormatProbeResult(86, 2, 2, false), FormatProbeResult.Evaluate(string.Join("\n", ShortRead), "ibm.360", 0));
        // A third argument of 1, or an unexpected-sector line, drops the score of the full log to
        // -1.
        Assert.Equal(-1, FormatProbeResult.Evaluate(full, "ibm.360", 1).Score);
        Assert.Equal(-1, FormatProbeResult.Evaluate(full + "\nT1.1: Ignoring unexpected sector", "ibm.360", 0).Score);
    }
}
