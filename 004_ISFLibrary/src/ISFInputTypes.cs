using System;
using System.Collections.Generic;

namespace ISFLibrary;

/// <summary>
/// The shared ISF input-type vocabulary, including the local <c>gradient</c>,
/// <c>audio</c> and <c>audioFFT</c> types, which are all bound as sampler2D.
/// </summary>
public static class IsfInputTypes
{
    public const string Audio = "audio";
    public const string AudioFft = "audioFFT";
    /// <summary>audioFFT default analysis bins.</summary>
    public const int DefaultFftWidth = 256;
    /// <summary>audio (Wave) default analysis bins.</summary>
    public const int DefaultWaveWidth = 512;
    /// <summary>Hard cap for author-declared audio MAX.</summary>
    public const int MaxAudioWidth = 4096;

    /// <summary>
    /// Ordinal comparison makes type names case-sensitive: "Float" is not known.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "float", "bool", "int", "long",
        "color", "point2D", "mask", "flags",
        "gradient", "audio", "audioFFT",
    };

    public static bool IsKnown(string? type) => type != null && Known.Contains(type);

    public static bool IsAudio(string? type) => type == Audio || type == AudioFft;

    /// <summary>
    /// long, mask and flags all reach the shader as int; flags carries the packed bit mask from
    /// IsfFlags.ToMask.
    /// </summary>
    public static string? GlslType(string? type)
        => type switch
        {
            "float" => "float",
            "bool" => "bool",
            "int" => "int",
            "color" => "vec4",
            "point2D" => "vec2",
            "long" => "int",
            "mask" => "int",
            "flags" => "int",
            "gradient" => "sampler2D",
            Audio => "sampler2D",
            AudioFft => "sampler2D",
            _ => null,
        };

    /// <summary>Clamped audio raster width from author MAX metadata or type-aware default.</summary>
    public static int AudioWidth(ISFInput? input)
    {
        // With no input the FFT default applies.
        if (input == null) return DefaultFftWidth;
        int dflt = input.TYPE == Audio ? DefaultWaveWidth : DefaultFftWidth;
        if (input.MAX == null || input.MAX.Count == 0) return dflt;
        double m = input.MAX[0];
        // A MAX below 1 or NaN falls back to the type default instead of producing a zero-width
        // raster.
        if (double.IsNaN(m) || m < 1) return dflt;
        // Rounded, then capped: 300.6 gives 301, and 10000 gives 4096.
        return (int)Math.Min(MaxAudioWidth, Math.Round(m));
    }
}
