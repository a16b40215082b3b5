namespace TorveRia.Common.Utils;

/// <summary>
/// Classifies the exception that reached the fatal path.
/// </summary>
public static class CrashKinds
{
    /// <summary>
    /// Simulated when the exception chain (including aggregate inner exceptions) contains a <see cref="SimulatedCrashException"/>; anything else is a
    /// real crash.
    /// </summary>
    public static CrashKind Of(Exception ex)
    {
        // Each level of the chain is checked, and each aggregate's inner exceptions are searched
        // recursively, so a wrapped simulated crash is still found.
        for (var current = ex; current != null; current = current.InnerException!)
        {
            if (current is SimulatedCrashException) return CrashKind.Simulated;
            if (current is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    if (Of(inner) == CrashKind.Simulated) return CrashKind.Simulated;
        }

        return CrashKind.Crash;
    }
}

/// <summary>
/// Identifies a crash the application deliberately simulated, so the fatal path can classify it as such.
/// </summary>
public sealed class SimulatedCrashException : Exception
{
    public SimulatedCrashException(string message) : base(message) { }
}
