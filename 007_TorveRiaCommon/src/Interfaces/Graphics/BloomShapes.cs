using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Формы свечения прибора и их приведение к параметрам рендера лучей.
/// </summary>
public static class BloomShapes
{
    /// <summary>Множитель длины луча анаморфной формы.</summary>
    public const float AnamorphicLengthGain = 3f;

    /// <summary>Верхняя граница длины луча в процентах экрана.</summary>
    public const float MaxLengthPercent = 40f;

    /// <summary>У формы есть лучи.</summary>
    public static bool HasRays(BloomShape shape)
    {
        // Unknown enum values count as having no rays.
        return shape != BloomShape.Standard && IsKnown(shape);
    }

    /// <summary>Форма задаёт раскладку лучей сама.</summary>
    public static bool FixesRayLayout(BloomShape shape)
    {
        return shape is BloomShape.Anamorphic or BloomShape.Snowflake;
    }

    /// <summary>Форма входит в <see cref="Order"/>.</summary>
    public static bool IsKnown(BloomShape shape)
    {
        // Linear search; there are only four shapes.
        return Array.IndexOf(Order, shape) >= 0;
    }

    /// <summary>Неизвестная форма заменяется стандартной.</summary>
    public static BloomShape Sanitize(BloomShape shape)
    {
        return IsKnown(shape) ? shape : BloomShape.Standard;
    }

    /// <summary>Следующая или предыдущая форма по кругу; важен только знак направления.</summary>
    public static BloomShape Step(BloomShape current, int direction)
    {
        var index = Array.IndexOf(Order, Sanitize(current));
        var count = Order.Length;
        // Adding count before the second modulo keeps the result non-negative: from index 0 with
        // direction -1, (-1 % 4 + 4) % 4 = 3, so it wraps to Snowflake.
        var stepped = ((index + Math.Sign(direction)) % count + count) % count;
        return Order[stepped];
    }

    /// <summary>Число лучей для рендера: анаморфная — 2, снежинка — 6, иначе заданное.</summary>
    public static int RayCount(BloomShape shape, int count)
    {
        // Counts other than those of the two fixed shapes are passed through unchecked;
        // StreaksActive still needs at least 2.
        return shape switch
        {
            BloomShape.Anamorphic => 2,
            BloomShape.Snowflake => 6,
            _ => count
        };
    }

    /// <summary>Угол лучей для рендера: анаморфная — 0°, снежинка — 90°, иначе заданный.</summary>
    public static float RayAngle(BloomShape shape, float angle)
    {
        return shape switch
        {
            BloomShape.Anamorphic => 0f,
            BloomShape.Snowflake => 90f,
            _ => angle
        };
    }

    /// <summary>
    /// Длина лучей для рендера: у анаморфной умножается на <see cref="AnamorphicLengthGain"/>
    /// и ограничивается <see cref="MaxLengthPercent"/>.
    /// </summary>
    public static float RayLength(BloomShape shape, float length)
    {
        // Only the anamorphic length is capped: 20% becomes min(40, 60) = 40; other shapes keep
        // any length.
        return shape == BloomShape.Anamorphic
            ? MathF.Min(MaxLengthPercent, length * AnamorphicLengthGain)
            : length;
    }

    /// <summary>
    /// Приводит форму и параметры лучей к тому, что рисует рендер.
    /// </summary>
    public static void Resolve(
        BloomShape shape,
        int count,
        float angle,
        float length,
        out BloomShape renderShape,
        out int renderCount,
        out float renderAngle,
        out float renderLength)
    {
        // Sanitize first so an unknown shape renders as Standard, not as its raw value.
        shape = Sanitize(shape);
        // Every ray shape draws through the Streaks path; only count, angle and length tell them
        // apart.
        renderShape = HasRays(shape) ? BloomShape.Streaks : BloomShape.Standard;
        renderCount = RayCount(shape, count);
        renderAngle = RayAngle(shape, angle);
        renderLength = RayLength(shape, length);
    }

    /// <summary>
    /// Порядок перебора форм.
    /// </summary>
    public static readonly BloomShape[] Order =
    {
        BloomShape.Standard,
        BloomShape.Streaks,
        BloomShape.Anamorphic,
        BloomShape.Snowflake
    };
}
