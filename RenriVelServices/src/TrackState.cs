namespace RenriVel.Services;

/// <summary>The state of one track in a capture, as <see cref="TrackCapture.State"/> derives it.</summary>
public enum TrackState
{
    Reading,
    Read,
    Retried,
    Missing,
    HeaderMismatch,
    Written,
    Verified,
    Failed,
    Unknown
}
