using System;
using System.Reflection;

namespace TorveRia.Common.Utils;

/// <summary>
/// Run-time source of truth for the product version — the assembly version.
/// When the informational version ends in "-dev" (ignoring any "+metadata"
/// tail), the display carries the full four-part version plus the dev suffix;
/// shipped builds show <c>Major.Minor.Build</c>.
/// </summary>
public static class BuildVersionText
{
    public const string DevSuffix = "-dev";

    public static bool IsDevInformational(string informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return false;
        var text = informational.Trim();
        int plus = text.IndexOf('+');
        // Build metadata after '+' is ignored, so "1.2.3-dev+abc" still counts as dev.
        if (plus >= 0) text = text.Substring(0, plus);
        return text.EndsWith(DevSuffix, StringComparison.OrdinalIgnoreCase);
    }

    public static string Format(Version version, bool dev)
    {
        var v = version ?? new Version(0, 0);
        // An unset Version field is -1; clamping to 0 turns a two-part version into "1.2.0" rather
        // than "1.2.-1".
        int build = Math.Max(v.Build, 0);
        int revision = Math.Max(v.Revision, 0);
        return dev
            ? $"{v.Major}.{v.Minor}.{build}.{revision}{DevSuffix}"
            : $"{v.Major}.{v.Minor}.{build}";
    }

    /// <summary>
    /// Human display for an assembly: <c>M.m.b</c> (or <c>M.m.b.r-dev</c> when dev).
    /// Null assembly → "0.0.0" (caller decides what to show).
    /// </summary>
    public static string For(Assembly assembly)
    {
        if (assembly == null) return Format(null, dev: false);
        // A missing attribute gives null, which IsDevInformational treats as not dev.
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return Format(assembly.GetName().Version, IsDevInformational(info));
    }

    /// <summary>
    /// The running program's assembly; falls back to this assembly if the
    /// entry point can't be resolved (tests, hosted scenarios).
    /// </summary>
    public static Assembly ProgramAssembly =>
        Assembly.GetEntryAssembly() ?? typeof(BuildVersionText).Assembly;

    /// <summary>True iff the program carries a dev informational version.</summary>
    public static bool IsDev =>
        IsDevInformational(ProgramAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Current display — <c>M.m.b</c> shipped, <c>M.m.b.r-dev</c> dev, read
    /// from the program's own assembly version.
    /// </summary>
    public static string Current => For(ProgramAssembly);
}
