using System;
using System.Collections.Generic;
using System.Linq;
using UptimePier.Core.Model;

namespace UptimePier.Core.Monitoring;

/// <summary>
/// From and To are both the previous status when Kind is None or StillDown; only WentDown, WentWarning and
/// Recovered carry a real change.
/// </summary>
public sealed record Transition(TransitionKind Kind, CheckStatus From, CheckStatus To);

/// <summary>
/// Pure logic: given the previous state, a new result and the check definition, computes the
/// next state and whether to alert. No I/O, no clock reads (time is injected), so it is fully unit-testable.
/// Flap suppression: a check only changes to a problem state after FailuresBeforeDown consecutive problems.
/// </summary>
public static class StateMachine
{
    public static Transition Apply(CheckState s, CheckResult r, CheckDef def, DateTime nowUtc, int remindEveryMinutes)
    {
        // Captured before any mutation; every returned Transition compares against this, not
        // against s.Status.
        var previous = s.Status;
        s.LastCheckUtc = nowUtc;
        s.Message = r.Message;
        s.Value = r.Value;
        s.LastMs = r.DurationMs;

        // Any Ok result clears the problem streak at once, so failures must be consecutive to
        // reach FailuresBeforeDown.
        if (r.Level == Level.Ok)
        {
            s.ConsecutiveProblems = 0;
            if (previous == CheckStatus.Up) return new Transition(TransitionKind.None, previous, previous);

            s.Status = CheckStatus.Up;
            s.SinceUtc = nowUtc;
            s.LastAlertUtc = null;
            // Unknown to Up changes the stored status but returns None, so the first successful
            // check never raises a recovery alert.
            var kind = previous is CheckStatus.Warning or CheckStatus.Down ? TransitionKind.Recovered : TransitionKind.None;
            return new Transition(kind, previous, CheckStatus.Up);
        }

        s.ConsecutiveProblems++;
        // With FailuresBeforeDown set to 3, results Fail, Fail, Ok, Fail leave the count at 1 and
        // the check stays as it was.
        var needed = Math.Max(1, def.FailuresBeforeDown);       // never zero — a check that fails once still counts
        var target = r.Level == Level.Fail ? CheckStatus.Down : CheckStatus.Warning;

        // Down is checked before the threshold, so a Warn while Down keeps the check Down; only an
        // Ok result leaves Down.
        if (previous == CheckStatus.Down)
        {
            // Already down: remind periodically, otherwise stay quiet.
            if (remindEveryMinutes > 0 && s.LastAlertUtc is { } last
                && nowUtc - last >= TimeSpan.FromMinutes(remindEveryMinutes))
                return new Transition(TransitionKind.StillDown, previous, previous);
            // LastAlertUtc is never set here; without it being set elsewhere, reminders never
            // fire.
            return new Transition(TransitionKind.None, previous, previous);
        }

        if (s.ConsecutiveProblems < needed)
            return new Transition(TransitionKind.None, previous, previous);

        // A Warning check that keeps warning stays quiet, while a Fail escalates it straight to
        // Down, since the streak already counts the earlier warnings.
        if (previous == target)
            return new Transition(TransitionKind.None, previous, previous);

        s.Status = target;
        s.SinceUtc = nowUtc;
        return new Transition(target == CheckStatus.Down ? TransitionKind.WentDown : TransitionKind.WentWarning, previous, target);
    }

    /// <summary>Whether a check is due now based on its interval and last check time.</summary>
    public static bool IsDue(CheckState s, CheckDef def, DateTime nowUtc)
    {
        if (s.LastCheckUtc is not { } last) return true;
        if (last > nowUtc) return true; // clock went backwards; don't stall
        // Intervals below 10 seconds are raised to 10, so a zero or negative interval cannot make
        // a check run every cycle.
        return nowUtc - last >= TimeSpan.FromSeconds(Math.Max(10, def.IntervalSeconds));
    }

    /// <summary>
    /// Availability over the last N days from the event log, as the share of known time not spent Down.
    /// Find the state in effect at the window start (the most recent event on or before it), then walk the
    /// transitions to the end of the window. Returns null when there is no history and the current state is
    /// unknown, so a brand-new check is never shown as <i>down</i> when it has simply not been measured yet.
    /// </summary>
    public static double? UptimePercent(IEnumerable<StatusEvent> events, CheckState current, DateTime nowUtc, int days)
    {
        var from = nowUtc.AddDays(-days);
        var mine = events.Where(e => e.CheckId == current.CheckId).OrderBy(e => e.TimeUtc).ToList();
        var timeline = new List<(DateTime At, CheckStatus State)>();

        // The anchor's state is moved to the window start; time before the window is never
        // counted.
        var anchor = mine.LastOrDefault(e => e.TimeUtc <= from);   // the state we're already in at the window's start
        if (anchor is not null) timeline.Add((from, anchor.To));
        foreach (var e in mine.Where(e => e.TimeUtc > from))
            timeline.Add((e.TimeUtc, e.To));

        if (timeline.Count == 0)
            return current.Status == CheckStatus.Unknown ? null : current.Status == CheckStatus.Down ? 0 : 100;

        double down = 0, total = 0;
        for (var i = 0; i < timeline.Count; i++)
        {
            // The last slice runs to now. Example: Up at 0h, Down at 20h, now 24h gives 4/24 down,
            // so 83.33.
            var end = i + 1 < timeline.Count ? timeline[i + 1].At : nowUtc;
            // Clamped at zero so an event timestamp after nowUtc cannot give a negative slice.
            var span = Math.Max(0, (end - timeline[i].At).TotalSeconds);
            if (timeline[i].State != CheckStatus.Unknown)
            {
                total += span;            // an unknown slice doesn't count toward availability either way
                if (timeline[i].State == CheckStatus.Down) down += span;
            }
        }
        // Null also when every slice was Unknown, for the same reason as the no-history case.
        return total <= 0 ? null : Math.Round(100.0 * (total - down) / total, 2);
    }
}
