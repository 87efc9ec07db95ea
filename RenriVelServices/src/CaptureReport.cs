/*
 * Builds a report of one read, write or erase run by parsing the tool's text output line by line
 * into per-track counters, a sector map, flags and a raw log. FromCommand creates the report from
 * the command line. Feed consumes each output line under a lock, and Finish records the exit
 * status and hashes the image file. SnapshotTracks, ValidSectors, Summary and ToText derive views
 * from that shared state. Replay rebuilds a report from a saved text report or a bare log by
 * feeding the lines back through Feed, and ContinueFrom carries track counters into a new write
 * run.
 */
using System.Text.Json.Serialization;

namespace RenriVel.Services;

/// <summary>
/// Mutable counters for one cylinder/head pair, created and updated by Feed.
/// </summary>
public sealed class TrackCapture
{
    public int Cylinder { get; set; }
    public int Head { get; set; }
    public int Found { get; set; }
    public int Expected { get; set; }
    public int Attempts { get; set; }
    public bool GaveUp { get; set; }
    public bool UnexpectedHeader { get; set; }
    public bool Written { get; set; }
    public bool VerifyFailed { get; set; }

    /// <summary>
    /// Checks run in priority order and the first match wins: a failed verify outranks a header
    /// mismatch, which outranks a write. For example, Found 18, Expected 18 and Attempts 2 gives
    /// Retried. With finished true, Found 10 and Expected 18 gives Missing.
    /// </summary>
    public TrackState State(bool finished, bool verified)
    {
        if (VerifyFailed)
            return TrackState.Failed;
        if (UnexpectedHeader)
            return TrackState.HeaderMismatch;
        if (Written)
            return verified ? TrackState.Verified : TrackState.Written;
        // Requiring Expected > 0 keeps a track with no sector report (0/0) from counting as read.
        if (Expected > 0 && Found == Expected)
            return Attempts > 1 ? TrackState.Retried : TrackState.Read;
        // The && binds tighter than ||, so GaveUp alone is enough for Missing, even mid-run.
        if (GaveUp || finished && Expected > Found)
            return TrackState.Missing;
        return finished ? TrackState.Unknown : TrackState.Reading;
    }
}

/// <summary>
/// Immutable copy of a track's state, handed out so callers never touch the live TrackCapture
/// objects.
/// </summary>
public sealed record TrackView(int Cylinder, int Head, TrackState State, int Found, int Expected, int Attempts);

public sealed class CaptureReport
{
    /// <summary>
    /// Matches "T&lt;cylinder&gt;.&lt;head&gt;: &lt;message&gt;" lines; group 3 is the message that
    /// is scanned for sector counts and keywords.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Track = new(
        "^\\s*T(\\d+)\\.(\\d+):\\s*(.*)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Sectors = new(
        "\\((\\d+)/(\\d+) sectors\\)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches sector-map rows "&lt;head&gt;.&lt;sector&gt;:" followed by one status character per
    /// mapped cylinder column.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MapRow = new(
        "^\\s*(\\d+)\\.\\s*(\\d+):[ \\t]([.Xx -]+)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Serializes Feed with the readers that snapshot Tracks, SectorRows and the flags.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the tens-digit header row from a "Cyl-&gt; " line until the matching "H. S: " units
    /// row arrives.
    /// </summary>
    private string? _mapTens;

    public int SchemaVersion { get; set; } = 1;
    public string Operation { get; set; } = "read";
    public string Format { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string Command { get; set; } = "";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Finished { get; set; }
    public int? ExitCode { get; set; }
    public bool Cancelled { get; set; }
    public bool Verified { get; set; }
    public bool Fatal { get; set; }
    public long ImageLength { get; set; }
    public string ImageSha256 { get; set; } = "";
    public DiskLayout? Layout { get; set; }
    /// <summary>
    /// Keyed "cylinder.head", as built by GetTrack.
    /// </summary>
    public Dictionary<string, TrackCapture> Tracks { get; set; } = new();
    /// <summary>
    /// Keyed "head.sector"; a later map row for the same key replaces the earlier one.
    /// </summary>
    public Dictionary<string, string> SectorRows { get; set; } = new();
    public List<string> Log { get; set; } = new();
    /// <summary>
    /// Cylinder number for each sector-map column, so a column index can be converted to a
    /// cylinder.
    /// </summary>
    public int[]? MapCylinders { get; set; }
    public List<string> Sources { get; set; } = [];
    public List<string> PreviousReports { get; set; } = [];
    /// <summary>
    /// When set, this overrides the track-based results in both ValidSectors and Summary.
    /// </summary>
    public bool[]? CollectedSectors { get; set; }
    public int ConflictingSectors { get; set; }
    public List<int> ConflictingSectorIndices { get; set; } = [];
    [JsonIgnore] public string? SavedReportPath { get; set; }

    public static CaptureReport? FromCommand(string arguments, string? imageOverride = null)
    {
        // Tokenizes the arguments: a quoted span becomes one token without its quotes, and
        // anything else splits on whitespace. For example, read --format x "my disk.img" yields
        // read, --format, x, my disk.img.
        var parts = System.Text.RegularExpressions.Regex.Matches(arguments, @"""([^""]*)""|([^\s]+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        if (parts.Length == 0 || parts[0] is not ("read" or "write" or "erase")) return null;
        var formatIndex = Array.IndexOf(parts, "--format");
        var format = formatIndex >= 0 && formatIndex + 1 < parts.Length ? parts[formatIndex + 1] : "";
        // The image path is taken as the last token, unless an override is given or the verb is
        // erase.
        var image = imageOverride ?? (parts[0] == "erase" ? "" : parts[^1]);
        var report = new CaptureReport { Operation = parts[0], Format = format, ImagePath = image,
            Command = arguments, Layout = DiskLayout.ForFormat(format) };
        // For example, --tracks c=0-39 gives MapCylinders 0 through 39 (40 entries). A reversed
        // range, or a last cylinder above 255, leaves it null.
        var match = System.Text.RegularExpressions.Regex.Match(arguments, @"--tracks\s+c=(\d+)-(\d+)(?:\s|$)");
        if (match.Success && int.Parse(match.Groups[1].Value) is var first && int.Parse(match.Groups[2].Value) is var last
            && first <= last && last <= 255)
            report.MapCylinders = Enumerable.Range(first, last - first + 1).ToArray();
        return report;
    }

    /// <summary>
    /// Every line is logged first. The method returns true only when the line was recognized as a
    /// verify, map or track line, and false for map header rows and unrelated text.
    /// </summary>
    public bool Feed(string line)
    {
        lock (_gate)
        {
        Log.Add(line);
        if (line.Contains("FATAL ERROR", StringComparison.OrdinalIgnoreCase))
            Fatal = true;
        // The [1-9] prefix means a report of "0 unrecovered errors" does not mark the run fatal.
        if (Format == "tandy.dmk" && System.Text.RegularExpressions.Regex.IsMatch(
            line, @"\b[1-9]\d* unrecovered errors?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            Fatal = true;
        if (line.StartsWith("Cyl-> ")) { _mapTens = line[6..]; return false; }
        if (line.StartsWith("H. S: ") && _mapTens is not null)
        {
            var row = line[6..];
            // The units row is accepted only when it matches the tens row's length and is all
            // digits. Otherwise the previous MapCylinders stays.
            if (row.Length == _mapTens.Length && row.All(char.IsDigit))
            {
                var tens = 0;
                // Each tens digit carries forward over non-digit positions. For example, tens "0
                // 1" with units "589012" gives 5,8,9,10,11,12.
                MapCylinders = row.Select((digit, i) => { if (char.IsDigit(_mapTens[i])) tens = _mapTens[i] - '0';
                    return tens * 10 + digit - '0'; }).ToArray();
            }
            return false;
        }
        if (line.Trim() == "All tracks verified")
        {
            Verified = true;
            return true;
        }
        var failedVerify = System.Text.RegularExpressions.Regex.Match(line, @"Failed to verify Track\s+(\d+)\.(\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This flag is cleared again if a later "Writing Track" line for the same track appears.
        if (failedVerify.Success) { GetTrack(int.Parse(failedVerify.Groups[1].Value),
            int.Parse(failedVerify.Groups[2].Value)).VerifyFailed = true; return true; }
        var map = MapRow.Match(line);
        if (map.Success) { SectorRows[$"{map.Groups[1].Value}.{map.Groups[2].Value}"] = map.Groups[3].Value; return true; }
        var match = Track.Match(line);
        if (!match.Success) return false;
        var track = GetTrack(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
        var message = match.Groups[3].Value;
        // Each sector report overwrites Found and Expected with the latest figures and counts one
        // attempt. For example, "(17/18 sectors)" then "(18/18 sectors)" ends at 18/18 with 2
        // attempts, which State reports as Retried.
        var sectors = Sectors.Match(message);
        if (sectors.Success)
        {
            track.Found = int.Parse(sectors.Groups[1].Value);
            track.Expected = int.Parse(sectors.Groups[2].Value);
            track.Attempts++;
            // A later full read clears an earlier give-up, so the track is no longer reported as
            // Missing.
            if (track.Found == track.Expected) track.GaveUp = false;
        }
        if (message.Contains("Giving up", StringComparison.OrdinalIgnoreCase))
            track.GaveUp = true;
        if (message.Contains("Ignoring unexpected sector", StringComparison.OrdinalIgnoreCase))
            track.UnexpectedHeader = true;
        // A rewrite clears any earlier verify failure and counts as an attempt.
        if (message.Contains("Writing Track", StringComparison.OrdinalIgnoreCase))
        {
            track.Written = true;
            track.VerifyFailed = false;
            track.Attempts++;
        }
        return true;
        }
    }

    /// <summary>
    /// Creates the entry on first use; it is only called from Feed while _gate is held.
    /// </summary>
    private TrackCapture GetTrack(int cylinder, int head)
    {
        var key = $"{cylinder}.{head}";
        if (!Tracks.TryGetValue(key, out var track))
            Tracks[key] = track = new TrackCapture { Cylinder = cylinder, Head = head };
        return track;
    }

    public IReadOnlyList<TrackView> SnapshotTracks()
    {
        // Finished being set is what turns unresolved tracks from Reading into Missing or Unknown.
        lock (_gate)
            return Tracks.Values.OrderBy(t => t.Cylinder).ThenBy(t => t.Head)
                .Select(t => new TrackView(t.Cylinder, t.Head, t.State(Finished is not null, Verified),
                    t.Found, t.Expected, t.Attempts)).ToArray();
    }

    /// <summary>
    /// Does nothing unless both runs are writes with the same format and image path. Each
    /// TrackCapture is copied, so feeding this report never changes the previous one.
    /// </summary>
    public void ContinueFrom(CaptureReport previous)
    {
        if (Operation != "write" || previous.Operation != Operation
            || previous.Format != Format || previous.ImagePath != ImagePath) return;
        foreach (var (key, old) in previous.Tracks)
            Tracks[key] = new TrackCapture { Cylinder = old.Cylinder, Head = old.Head,
                Found = old.Found, Expected = old.Expected, Attempts = old.Attempts,
                GaveUp = old.GaveUp, UnexpectedHeader = old.UnexpectedHeader,
                Written = old.Written, VerifyFailed = old.VerifyFailed };
        // Builds the chain of earlier report paths: the previous report's chain plus its own saved
        // path, if any.
        PreviousReports = previous.PreviousReports.ToList();
        if (previous.SavedReportPath is not null) PreviousReports.Add(previous.SavedReportPath);
    }

    /// <summary>
    /// Returns one flag per sector, indexed by the layout's flat sector offset. A sector-map row
    /// for the sector decides it when present; otherwise the whole track counts as good or bad.
    /// </summary>
    public bool[] ValidSectors()
    {
        lock (_gate)
        {
            if (CollectedSectors is not null) return (bool[])CollectedSectors.Clone();
            if (Layout is null) return [];
            var valid = new bool[Layout.SectorCount];
            for (var cylinder = 0; cylinder < Layout.Cylinders; cylinder++)
                for (var head = 0; head < Layout.Heads; head++)
                {
                    var start = Layout.SectorOffset(cylinder, head);
                    var count = Layout.Sectors[Layout.TrackIndex(cylinder, head)];
                    Tracks.TryGetValue($"{cylinder}.{head}", out var track);
                    // A track with an unexpected header leaves all of its sectors false.
                    if (track?.UnexpectedHeader == true) continue;
                    for (var sector = 0; sector < count; sector++)
                    {
                        // The result is -1 when the cylinder was not in the mapped range, which
                        // makes the sector invalid. For example, with MapCylinders 10..19,
                        // cylinder 12 maps to column 2.
                        var physical = MapCylinders is null ? cylinder : Array.IndexOf(MapCylinders, cylinder);
                        valid[start + sector] = SectorRows.TryGetValue($"{head}.{sector}", out var row)
                            ? physical >= 0 && physical < row.Length && row[physical] == '.'
                            : track is not null && track.Expected == count && track.Found == count && !track.GaveUp;
                    }
                }
            return valid;
        }
    }

    public string Summary()
    {
        var tracks = SnapshotTracks();
        // Checks run in order and the first match wins. A non-zero exit code counts as an error,
        // but a null one does not.
        if (Cancelled)
            return "Cancelled — partial capture retained";
        if (Fatal || ExitCode is not (null or 0))
            return "Stopped with an error";
        if (Operation == "write")
            return Verified ? "Write complete — verified" : "Write complete — not verified";
        if (Operation == "erase")
            return "Erase complete";
        if (CollectedSectors is not null)
            return $"Collected {CollectedSectors.Count(v => v)}/{CollectedSectors.Length} sectors · {ConflictingSectors} conflicts";
        var found = tracks.Sum(t => t.Found);
        var expected = tracks.Sum(t => t.Expected);
        // When map rows exist, the counts come from ValidSectors over the whole layout instead of
        // summing the per-track reports.
        if (Layout is not null && SectorRows.Count > 0) { found = ValidSectors().Count(v => v); expected = Layout.SectorCount; }
        var missing = tracks.Count(t => t.State is TrackState.Missing or TrackState.HeaderMismatch);
        // With nothing decoded, the wording depends on whether a layout is known and whether --raw
        // was passed.
        if (found == 0)
            return !Command.Contains("--raw") && Layout is not null
                ? "No sectors decoded — check format, disk and drive setup"
                : "Capture saved — sector completeness unknown";
        var retried = tracks.Count(t => t.State == TrackState.Retried);
        return $"{found}/{expected} sectors · {retried} tracks retried · {missing} incomplete tracks";
    }

    public void Finish(int? code, bool cancelled)
    {
        // Only the status fields are set under the lock. The image is then hashed over its full
        // contents, and the length and hash stay unchanged if the file is absent.
        lock (_gate) { ExitCode = code; Cancelled = cancelled; Finished = DateTimeOffset.UtcNow; }
        if (!string.IsNullOrEmpty(ImagePath) && File.Exists(ImagePath))
        {
            using var stream = File.OpenRead(ImagePath);
            ImageLength = stream.Length;
            ImageSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
    }

    public string ToText()
    {
        // These "Key: value" header lines are the form that Replay's Header reads back.
        var builder = new System.Text.StringBuilder()
            .AppendLine("RenriVel capture report")
            .AppendLine(Summary())
            .AppendLine($"Started: {Started:O}")
            .AppendLine($"Finished: {Finished:O}")
            .AppendLine($"Image: {ImagePath}")
            .AppendLine($"Format: {Format}")
            .AppendLine($"Command: {Command}")
            .AppendLine($"Operation: {Operation}")
            .AppendLine($"Exit code: {ExitCode}")
            .AppendLine($"Cancelled: {Cancelled}")
            .AppendLine($"Fatal: {Fatal}")
            .AppendLine($"Verified: {Verified}")
            .AppendLine($"SHA-256: {ImageSha256}")
            .AppendLine();
        foreach (var source in Sources) builder.AppendLine($"Source image: {source}");
        foreach (var report in PreviousReports) builder.AppendLine($"Previous attempt report: {report}");
        foreach (var track in SnapshotTracks())
            builder.AppendLine(
                $"Track {track.Cylinder}.{track.Head}: {track.State}, {track.Found}/{track.Expected} sectors, {track.Attempts} attempts");
        if (Tracks.Values.Any(t => t.UnexpectedHeader))
            builder.AppendLine("Unexpected sector headers: possible format, stepping, disk layout or positioning mismatch.");
        // This flags a likely one-sided capture: more than one head, one head with at least 3
        // tracks that all found nothing, and another head that decoded something.
        var sides = SnapshotTracks().GroupBy(t => t.Head).ToArray();
        if (sides.Length > 1 && sides.Any(g => g.Count() >= 3 && g.All(t => t.Found == 0)) && sides.Any(g => g.Any(t => t.Found > 0)))
            builder.AppendLine("One side decoded no sectors: check single-sided media, format, side selection, cabling and head condition.");
        // The raw log goes last so Replay can feed it back through Feed.
        builder.AppendLine().AppendLine("Full tool output:");
        foreach (var line in Log)
            builder.AppendLine(line);
        return builder.ToString();
    }

    public static CaptureReport Replay(string log, string format, string operation = "read")
    {
        // Returns the value of the first line starting with "key: ", or an empty string when no
        // such line exists.
        string? Header(string key) => System.Text.RegularExpressions
            .Regex.Match(log, $"^{System.Text.RegularExpressions.Regex.Escape(key)}: ([^\\r\\n]*)",
                System.Text.RegularExpressions.RegexOptions.Multiline).Groups[1].Value;
        if (log.StartsWith("RenriVel capture report"))
        {
            var reportedFormat = Header("Format");
            // A non-empty format from the saved report overrides the format argument.
            if (reportedFormat is { Length: > 0 }) format = reportedFormat;
            var report = new CaptureReport
            { Format = format, Command = Header("Command")!, Operation = Header("Operation") is "read" or "write" or "erase" ? Header("Operation")! : operation,
                Layout = DiskLayout.ForFormat(format),
                Cancelled = bool.TryParse(Header("Cancelled"), out var cancelled) && cancelled,
                Fatal = bool.TryParse(Header("Fatal"), out var fatal) && fatal,
                ExitCode = int.TryParse(Header("Exit code"), out var exit) ? exit : null };
            // The whole text, report header lines included, goes through Feed. Only lines matching
            // Feed's patterns change state, and the rendered "Track c.h:" summary lines do not
            // match the Track pattern.
            foreach (var line in log.Replace("\r", "").Split('\n'))
                report.Feed(line);
            // Finished is set to the replay time, not the original one.
            report.Finished = DateTimeOffset.UtcNow;
            return report;
        }
        // A bare tool log carries no header, so the format and operation come from the arguments.
        var result = new CaptureReport { Format = format, Operation = operation,
            Layout = DiskLayout.ForFormat(format) };
        foreach (var line in log.Replace("\r", "").Split('\n'))
            result.Feed(line);
        result.Finished = DateTimeOffset.UtcNow;
        return result;
    }
}
