namespace Torterix.Core;

/// <summary>One progress event from the sync engine — a snapshot, replaced wholesale with each
/// report.</summary>
/// <param name="Stage">What phase the bar describes ("Checking mail", "Receiving mail",
/// "Sending mail"); empty when idle.</param>
/// <param name="Detail">Which account/folder is in progress right now.</param>
/// <param name="Completed">Items finished in the current phase (folders done, messages pushed).</param>
/// <param name="Total">Items in the current phase — 0 means a phase is underway without a known
/// size (connecting, discovering, an empty phase), which the bar shows as "still alive".</param>
/// <param name="Downloaded">Mail actually received so far in this run — folders already in step
/// count as done but were never downloaded, and "Checking mail" needs to tell these apart.</param>
/// <param name="NewMessages">New mail found by the most recent sync — lingers in the bar's
/// quiet "All caught up" state.</param>
public sealed record SyncProgress(
    string Stage,
    string Detail,
    int Completed = 0,
    int Total = 0,
    int Downloaded = 0,
    int NewMessages = 0)
{
    /// <summary>True while a run is in flight — everything else means the bar shows its
    /// quiet state.</summary>
    public bool Active => Stage is "Checking mail" or "Receiving mail" or "Connecting" or "Sending mail";

    /// <summary>0–100; only meaningful while <see cref="Total"/> is known.</summary>
    public int Percent => Total == 0 ? 0 : (int)Math.Clamp(Completed * 100L / Total, 0, 100);
}
