using System.Diagnostics;
using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Отслеживает движение камеры для объёмных лучей: пока камера двигалась не дольше
/// <see cref="HoldMilliseconds"/> назад, лучи можно рисовать в пониженном качестве.
/// </summary>
public sealed class VolumetricBeamMotion
{
    /// <summary>Всегда рисовать лучи в полном качестве.</summary>
    public static bool FullQualityOnly { get; set; }

    /// <summary>Сколько миллисекунд после последнего движения держится пониженное качество.</summary>
    public const long HoldMilliseconds = 150;

    /// <summary>Порог сдвига позиции (строка переноса матрицы вида).</summary>
    private const double PositionEpsilon = 0.5;

    /// <summary>Порог изменения элементов вращения матрицы вида.</summary>
    private const double RotationEpsilon = 1e-6;

    /// <summary>
    /// Starting far in the past means the first frames do not count as recently moved.
    /// </summary>
    private long _lastMoveTicks = -(1L << 62);
    private Matrix4d _lastView;
    private bool _hasLast;

    /// <summary>
    /// <c>LS_VOLUMETRIC_FULL_QUALITY=1</c> отключает пониженное качество при движении.
    /// </summary>
    public static readonly bool DisabledByEnv =
        Environment.GetEnvironmentVariable("LS_VOLUMETRIC_FULL_QUALITY") == "1";

    /// <summary>
    /// Учесть вид кадра. Возвращает <c>true</c>, если камера двигалась не дольше
    /// <see cref="HoldMilliseconds"/> назад (<paramref name="nowTicks"/> — тики <see cref="Stopwatch"/>).
    /// </summary>
    public bool Update(in Matrix4d view, long nowTicks)
    {
        // The first frame has nothing to compare against, so it never counts as movement.
        if (_hasLast && Moved(_lastView, view))
        {
            _lastMoveTicks = nowTicks;
        }

        // The view is stored even when full quality is forced, so turning the override off does
        // not report a false jump.
        _lastView = view;
        _hasLast = true;

        if (FullQualityOnly || DisabledByEnv)
        {
            return false;
        }

        // Milliseconds are converted to Stopwatch ticks. Example: at 10,000,000 ticks/s, 150 ms is
        // 1,500,000 ticks.
        long holdTicks = HoldMilliseconds * Stopwatch.Frequency / 1000;
        return nowTicks - _lastMoveTicks < holdTicks;
    }

    /// <summary>Изменился ли вид заметно: вращение или позиция.</summary>
    internal static bool Moved(in Matrix4d a, in Matrix4d b)
    {
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++)
            {
                // The negated <= also treats a NaN element as movement.
                if (!(Math.Abs(a[r, c] - b[r, c]) <= RotationEpsilon))
                {
                    return true;
                }
            }
        }

        for (int c = 0; c < 3; c++)
        {
            // Row 3 holds the translation in OpenTK's row-vector view matrix; shifts of 0.5 units
            // or less are ignored.
            if (!(Math.Abs(a[3, c] - b[3, c]) <= PositionEpsilon))
            {
                return true;
            }
        }

        return false;
    }
}
