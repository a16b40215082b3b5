namespace LightStreamSiteImport;

/// <summary>
/// The planning inputs contradict the site source (wrong ЦЕХ catalog, …).
/// Thrown instead of silently producing a wrong plan.
/// </summary>
public sealed class SitePlanValidationException : Exception
{
    /// <summary>
    /// Carries a readable message naming the mismatch that stopped planning.
    /// </summary>
    public SitePlanValidationException(string message) : base(message) { }
}
