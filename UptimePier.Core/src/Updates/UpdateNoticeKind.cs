namespace UptimePier.Core.Updates;

/// <summary>
/// The kind of update notice:
///  - <see cref="NewVersion"/>: a newer version is on offer,
///  - <see cref="Ratchet"/>: the minimum version was raised.
/// </summary>
public enum UpdateNoticeKind
{
    NewVersion,
    Ratchet,
}
