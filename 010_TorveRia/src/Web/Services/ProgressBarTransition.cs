/*
 * Builds inline width styles for progress bars, turning off the CSS transition when a bar moves
 * backward so it jumps instead of animating.
 */
using System.Globalization;

namespace TorveRia.Web.Services;

public sealed class ProgressBarTransition
{
    private readonly Dictionary<string, (int Percent, bool Snapped)> _last = [];

    public bool IsSnapped(string key, int pct)
    {
        var found = _last.TryGetValue(key, out var prior);
        // An unseen key yields prior (0, false), so its first value is never snapped; 80 then 20
        // snaps, 20 again stays snapped, and 30 animates.
        var snapped = pct < prior.Percent || found && pct == prior.Percent && prior.Snapped;
        _last[key] = (pct, snapped);
        return snapped;
    }

    public string Style(string key, int pct) =>
        IsSnapped(key, pct)
            ? string.Create(CultureInfo.InvariantCulture, $"width:{pct}%;transition:none")
            : string.Create(CultureInfo.InvariantCulture, $"width:{pct}%");
}
