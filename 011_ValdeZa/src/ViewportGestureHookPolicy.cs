/*
 * Holds a per-thread request to skip the gesture hook for the current mouse press. BeginPress
 * clears any old request, SkipHookForThisPress sets it, and ConsumeSkip reads and clears it, so
 * one request applies to at most one check.
 */
using System;

namespace ValdeZa;

public static class ViewportGestureHookPolicy
{
    /// <summary>
    /// Each thread has its own flag, so a request made on one thread is never seen by another.
    /// </summary>
    [ThreadStatic]
    private static bool _skipRequested;

    public static void SkipHookForThisPress()
    {
        _skipRequested = true;
    }

    internal static void BeginPress()
    {
        _skipRequested = false;
    }

    /// <summary>
    /// Read-and-reset: a second call returns false unless the skip was requested again.
    /// </summary>
    internal static bool ConsumeSkip()
    {
        bool result = _skipRequested;
        _skipRequested = false;
        return result;
    }
}
