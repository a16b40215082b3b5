namespace TorveRia.Common.Graphics;

/// <summary>
/// The adaptive ambient-occlusion decision, driven by the viewport's measured frame time.
/// While the frame time is over the budget (<see cref="BudgetMs"/>) for
/// <see cref="OverBudgetHoldMs"/>, AO is switched OFF; once the frame time plus the last
/// measured AO cost fits within <see cref="ResumeShare"/> of the budget for
/// <see cref="UnderBudgetHoldMs"/>, it is switched back ON. <see cref="MinDwellMs"/> between
/// switches keeps it from flapping. A pure state machine — no platform, clock or GL types.
/// </summary>
public sealed class AmbientOcclusionAuto
{
    /// <summary>
    /// Hold times, minimum spacing between switches, and the budget fraction a resume must fit in,
    /// all in milliseconds except ResumeShare.
    /// </summary>
    public const double OverBudgetHoldMs = 1500;
    public const double UnderBudgetHoldMs = 3000;
    public const double MinDwellMs = 4000;
    public const double ResumeShare = 0.9;

    /// <summary>
    /// The frame budget for a refresh rate: 1000 / fps, with <see cref="FallbackFps"/>
    /// standing in for rates outside 10…480.
    /// </summary>
    public static double BudgetMs(int fps) => 1000.0 / (fps is >= 10 and <= 480 ? fps : FallbackFps);
    /// <summary>
    /// Used in BudgetMs for rates outside 10–480; 60 fps gives about 16.7 ms.
    /// </summary>
    public const int FallbackFps = 60;

    /// <summary>
    /// The AO pass's cost in frames per second: 1000/(frame − ao) − 1000/frame, the fps the
    /// frame would gain without the pass. NaN unless 0 &lt; aoMs &lt; frameMs.
    /// </summary>
    public static double FpsCost(double frameMs, double aoMs)
    {
        // The aoMs >= frameMs test keeps the first term from dividing by zero or going negative.
        if (!(frameMs > 0) || !(aoMs > 0) || aoMs >= frameMs || double.IsNaN(frameMs) || double.IsNaN(aoMs))
            return double.NaN;
        // Example: 20 ms with 5 ms of AO gives 66.7 - 50 = 16.7 fps.
        return 1000.0 / (frameMs - aoMs) - 1000.0 / frameMs;
    }

    /// <summary>
    /// Feeds one measured frame: <paramref name="frameMs"/> against
    /// <paramref name="budgetMs"/>, with <paramref name="aoMs"/> the AO pass's share when
    /// <paramref name="aoInFrame"/>. Returns <see cref="Allowed"/>.
    /// </summary>
    public bool Update(double nowMs, bool aoInFrame, double frameMs, double aoMs, double budgetMs)
    {
        // An unusable measurement changes nothing and leaves the hold timers running.
        if (!(frameMs > 0) || !(budgetMs > 0) || double.IsNaN(frameMs)) return Allowed;

        // Only a frame that actually ran the pass refreshes its cost; the cost is carried
        // while AO is off.
        if (aoInFrame && aoMs > 0) LastAoCostMs = aoMs;

        // Starts true after construction or Reset because the last switch time is negative
        // infinity.
        bool dwell = nowMs - _lastSwitchMs >= MinDwellMs;

        if (Allowed)
        {
            _underSinceMs = double.NaN;
            // A frame without AO says nothing about AO being too expensive, so it clears the
            // over-budget streak just like an in-budget frame.
            if (!aoInFrame || frameMs <= budgetMs) { _overSinceMs = double.NaN; return Allowed; }
            if (double.IsNaN(_overSinceMs)) _overSinceMs = nowMs;
            if (nowMs - _overSinceMs >= OverBudgetHoldMs && dwell) Switch(false, nowMs);
            return Allowed;
        }

        // AO off: the frame time is the cost without the pass; turning it back on must leave
        // room for the carried price (0 when none was measured yet).
        _overSinceMs = double.NaN;
        double pass = double.IsNaN(LastAoCostMs) ? 0 : LastAoCostMs;
        // Example: 60 fps budget 16.7 ms, resume limit 15 ms; 11 ms with a 5 ms carried cost
        // breaks the streak.
        if (frameMs + pass > budgetMs * ResumeShare) { _underSinceMs = double.NaN; return Allowed; }
        if (double.IsNaN(_underSinceMs)) _underSinceMs = nowMs;
        // When the dwell has not elapsed, the streak keeps running, so the switch happens on the
        // first frame after the dwell ends.
        if (nowMs - _underSinceMs >= UnderBudgetHoldMs && dwell) Switch(true, nowMs);
        return Allowed;
    }

    /// <summary>
    /// A new scene/run/preset: AO is allowed again, the next frames measure and decide, and
    /// no cost is carried over.
    /// </summary>
    public void Reset()
    {
        Allowed = true;
        LastAoCostMs = double.NaN;   // the next run re-learns the pass's price
        _overSinceMs = _underSinceMs = double.NaN;
        _lastSwitchMs = double.NegativeInfinity;   // the transition is immediate — no dwell held over
    }

    /// <summary>The decision, readable at any time: true = present with AO, false =
    /// without; the initial choice is ON until a measurement over budget says otherwise.</summary>
    public bool Allowed { get; private set; } = true;

    /// <summary>
    /// The AO pass's last measured cost, carried while AO is off so the OFF → ON step can
    /// check there is room for it. NaN until a frame that carried AO is measured — Reset
    /// clears it.
    /// </summary>
    public double LastAoCostMs { get; private set; } = double.NaN;

    /// <summary>
    /// Separate instances keep separate state from Shared.
    /// </summary>
    public AmbientOcclusionAuto() {}

    /// <summary>The session-wide instance shared by every viewport.</summary>
    public static AmbientOcclusionAuto Shared { get; } = new();

    /// <summary>
    /// Resets both streaks so the new state must earn its own hold time before switching back.
    /// </summary>
    private void Switch(bool on, double nowMs)
    {
        Allowed = on;
        _lastSwitchMs = nowMs;
        _overSinceMs = _underSinceMs = double.NaN;
    }

    private double _overSinceMs = double.NaN;
    private double _underSinceMs = double.NaN;
    private double _lastSwitchMs = double.NegativeInfinity;
}
