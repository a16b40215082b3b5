using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Цветокоррекция кадра целиком: белый баланс, насыщенность, контраст и виньетка.
/// </summary>
public readonly record struct ColorGradingSettings(Vector3 WhiteBalance, float Saturation, float Contrast, float Vignette)
{

    /// <summary>Все ручки в нейтрали: белый баланс единица, насыщенность и контраст единица, виньетки нет.</summary>
    public static readonly ColorGradingSettings Neutral = new(
        WhiteBalance: Vector3.One,
        Saturation: 1f,
        Contrast: 1f,
        Vignette: 0f);

    /// <summary>Множители белого баланса по каналам.</summary>
    public Vector3 WhiteBalance { get; init; } = WhiteBalance;

    /// <summary>Насыщенность.</summary>
    public float Saturation { get; init; } = Saturation;

    /// <summary>Контраст.</summary>
    public float Contrast { get; init; } = Contrast;

    /// <summary>Виньетка: 0 — отключена.</summary>
    public float Vignette { get; init; } = Vignette;

    /// <summary>Нейтральные ручки: грейдинг не меняет кадр.</summary>
    public bool IsNeutral =>
        WhiteBalance == Vector3.One && Saturation == 1f && Contrast == 1f && Vignette == 0f;
}
