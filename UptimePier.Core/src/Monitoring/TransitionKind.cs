namespace UptimePier.Core.Monitoring;

public enum TransitionKind
{
    /// <summary>
    /// AlertEngine returns null for this kind.
    /// </summary>
    None,        // unchanged, nothing to say
    WentDown,    // was not Down (or unknown), now is
    WentWarning, // reachable but a check wants attention
    Recovered,
    StillDown,   // is still Down, but not newly
}
