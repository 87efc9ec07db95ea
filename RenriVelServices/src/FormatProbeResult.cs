/*
 * Scores how well a read log fits a candidate format by replaying it and comparing the sectors
 * found with those expected on each track.
 */
namespace RenriVel.Services;

public sealed record FormatProbeResult(int Score, int CompleteTracks, int IncompleteTracks, bool Strong)
{
    public static FormatProbeResult Evaluate(string log, string format, int exitCode)
    {
        var report = CaptureReport.Replay(log, format, "read");
        var tracks = report.SnapshotTracks();
        var expected = tracks.Sum(t => t.Expected);
        var found = tracks.Sum(t => Math.Min(t.Found, t.Expected));
        var complete = tracks.Count(t => t.Expected > 0 && t.Found == t.Expected && t.State != TrackState.HeaderMismatch);
        var incomplete = tracks.Count - complete;
        // A nonzero exit code, a fatal report, nothing found or expected, or any header mismatch
        // gives a score of -1.
        var looksLikeFormat = exitCode == 0 && !report.Fatal && found > 0 && expected > 0 && tracks.All(t => t.State != TrackState.HeaderMismatch);
        var required = (report.Layout?.Heads ?? 2) * 2;
        var formatLayoutOk = Enumerable.Range(0, 2).All(c => Enumerable.Range(0, report.Layout?.Heads ?? 2)
            .All(h => tracks.Any(t => t.Cylinder == c && t.Head == h && t.Found == t.Expected && t.Expected > 0)));
        // Found counts are capped at expected per track; 1 of 2880 rounds down to 0 and is lifted
        // to 1. Strong also needs heads times two complete tracks, none incomplete, and full reads
        // of cylinders 0 and 1 on every head.
        return new(looksLikeFormat ? Math.Max(1, found * 100 / expected) : -1,
            complete, incomplete, looksLikeFormat && complete >= required && incomplete == 0 && formatLayoutOk);
    }
}
